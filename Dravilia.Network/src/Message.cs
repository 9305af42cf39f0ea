/*
 * Wraps one framed protocol message as raw bytes: a 4-byte length, then reply, id, command type
 * and command field bytes, then the data. One constructor builds the frame from parts, the other
 * adopts bytes read off the stream, and the properties decode fields on demand from fixed offsets.
 */
using System;

namespace Dravilia.Network
{
    public class Message
    {
        /// <summary>
        /// Offsets in RawBytes: length at 0 to 3, reply at 4, id at 5, command type at 6, command
        /// field at 7, data from 8.
        /// </summary>
        private const int CLengthInd = 0;
        private const int CReplyInd = CLengthInd + 4;
        private const int CIdInd = CReplyInd + 1;
        private const int CCommandTypeInd = CIdInd + 1;
        private const int CCommandFieldInd = CCommandTypeInd + 1;
        private const int CDataInd = CCommandFieldInd + 1;

        public byte[] RawBytes { get; private set; }

        public uint Length
        {
            // The length counts the four header bytes plus the data but not its own four bytes, in
            // machine byte order.
            get { return BitConverter.ToUInt32(RawBytes, CLengthInd); }
        }

        public byte[] Data
        {
            get
            {
                var length = Length;
                var available = Math.Max(RawBytes.Length - CDataInd, 0);
                // Data length is Length minus 4, clamped to what RawBytes holds; e.g. Length 14
                // with an 18-byte array gives 10 bytes, and any Length under 4 gives an empty
                // array.
                var dataLength = length < 4 ? 0 : (int) Math.Min(length - 4, (uint) available);
                byte[] data = new byte[dataLength];
                Array.Copy(RawBytes, CDataInd, data, 0, data.Length);
                return data;
            }
        }

        public Replies Reply
        {
            get { return (Replies) RawBytes[CReplyInd]; }
        }

        public IDs ID
        {
            get { return (IDs) RawBytes[CIdInd]; }
        }

        public CommandTypes CommandType
        {
            get { return (CommandTypes) RawBytes[CCommandTypeInd]; }
        }

        public byte CommandField
        {
            get { return RawBytes[CCommandFieldInd]; }
        }

        public Message(byte[] messageBytes)
        {
            RawBytes = messageBytes;
        }

        public Message(Replies reply, IDs id, CommandTypes commandType, byte commandField, byte[] data)
        {
            var dataLength = data == null ? 0 : data.Length;
            // E.g. 10 data bytes give a stored length of 14 and an 18-byte frame.
            var messageLength = dataLength + 4;
            // total size is (4 length)+(4 message)+(1 reply)+(1 id)+(1 command)+(1 field)
            RawBytes = new byte[4+messageLength];

            var messageBytes = new[] {(byte) reply, (byte) id, (byte) commandType, commandField};
            int index = 0;
            Array.Copy(BitConverter.GetBytes(messageLength),0,RawBytes,index,4); // Length
            index += 4;
            Array.Copy(messageBytes,0,RawBytes,index,messageBytes.Length);
            index += messageBytes.Length;
            if (data != null)
            {
                Array.Copy(data, 0, RawBytes, index, dataLength);    
            }
            
        }

    }
}

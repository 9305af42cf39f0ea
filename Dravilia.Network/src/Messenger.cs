/*
 * Sends and receives framed Messages over one NetworkStream on behalf of one IDs value. Sending
 * builds a new Message stamped with that id and writes its bytes, and ACK, NACK and keep-alive
 * messages are built the same way. ReadMsg polls: it returns null at once when nothing is waiting,
 * otherwise it reads the length prefix and then the whole body before returning.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Dravilia.Network
{
    public class Messenger
    {
        private readonly IDs _id;
        private readonly NetworkStream _stream;

        public Messenger(IDs id, NetworkStream stream)
        {
            _id = id;
            _stream = stream;
        }

        public void SendMessage(Replies reply, CommandTypes commandType, byte commandField, byte[] data)
        {
            var bytes = new Message(reply,_id,commandType, commandField, data).RawBytes;
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void SendMessage(Message message)
        {
            // Only the reply, type, field and data are taken from the message; the id written is
            // this Messenger's own _id.
            SendMessage(message.Reply, message.CommandType, message.CommandField, message.Data);
        }

        public void SendACK(Message message)
        {
            // The response echoes the command type and field of the message it acknowledges and
            // carries no data.
            var response = new Message(Replies.ACK,_id, message.CommandType, message.CommandField, null);
            SendMessage(response);
        }

        public void SendNACK(Message message)
        {
            var response = new Message(Replies.NACK, _id, message.CommandType, message.CommandField,null);
            SendMessage(response);
        }

        public void SendKeepAlive()
        {
            var alive = new Message(Replies.InitialMessage,_id,CommandTypes.Event,(byte)CommandFields.Events.KeepAlive, null);
            SendMessage(alive);
        }

        public Message ReadMsg()
        {
            if (_stream.DataAvailable)
            {
                var lengthBytes = new byte[4];
                ReadFully(lengthBytes, 0, lengthBytes.Length);

                var rawLength = BitConverter.ToUInt32(lengthBytes, 0);
                // A length under 4 cannot hold the header bytes, and the upper bound keeps the
                // prefix plus body within an int-sized array.
                if (rawLength < 4 || rawLength > int.MaxValue - lengthBytes.Length)
                {
                    throw new IOException("Invalid message length: " + rawLength);
                }

                // The body is collected as it arrives, so memory grows only with the bytes actually received.
                using (var body = new MemoryStream())
                {
                    // The length prefix is written back first so the bytes have the layout Message
                    // reads from offset 0.
                    body.Write(lengthBytes, 0, lengthBytes.Length);

                    // Reads use a buffer of at most 81920 bytes; e.g. a length of 14 uses a
                    // 14-byte buffer.
                    var chunk = new byte[Math.Min(rawLength, 81920u)];
                    long remaining = rawLength;
                    while (remaining > 0)
                    {
                        // Read may return fewer bytes than asked, so the loop runs until remaining
                        // reaches 0.
                        var read = _stream.Read(chunk, 0, (int) Math.Min(chunk.Length, remaining));
                        if (read <= 0)
                        {
                            throw new IOException("Connection closed before the message was complete.");
                        }
                        body.Write(chunk, 0, read);
                        remaining -= read;
                    }

                    return new Message(body.ToArray());
                }
            }

            return null;
            
        }

        /// <summary>
        /// Loops because one Read may fill only part of the buffer; a zero-byte read ends the loop.
        /// </summary>
        private void ReadFully(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = _stream.Read(buffer, offset, count);
                if (read <= 0)
                {
                    break;
                }
                offset += read;
                count -= read;
            }
        }
    }
}

// Stand-in for a Modbus library's TCP slave (no Modbus library is served here), with only the
// members that ModbusServer calls. It serves the Modbus TCP protocol for real: MBAP header and
// unit id, function 3 (read holding registers), 6 (write single register) and 16 (write multiple
// registers), and an exception reply for any other function or an address out of range.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Modbus.Data;

namespace Modbus.Device
{
    /// <summary>
    /// Tells which registers a master wrote: StartAddress is the protocol address of Values[0].
    /// </summary>
    public class RegistersWrittenEventArgs : EventArgs
    {
        public RegistersWrittenEventArgs(int startAddress, ushort[] values)
        {
            StartAddress = startAddress;
            Values = values;
        }

        public int StartAddress { get; private set; }
        public ushort[] Values { get; private set; }
    }

    public abstract class ModbusSlave : IDisposable
    {
        private const byte IllegalFunction = 1;
        private const byte IllegalDataAddress = 2;
        private const byte IllegalDataValue = 3;

        protected ModbusSlave(byte unitId)
        {
            UnitId = unitId;
        }

        public byte UnitId { get; private set; }

        public DataStore DataStore { get; set; }

        /// <summary>
        /// Raised on the master's connection thread after a write has reached the data store.
        /// </summary>
        public event EventHandler<RegistersWrittenEventArgs> RegistersWritten;

        /// <summary>
        /// Starts serving in the background and returns.
        /// </summary>
        public abstract void Listen();

        public abstract void Dispose();

        /// <summary>
        /// Carries out one request PDU (function code and data) and returns the reply PDU.
        /// </summary>
        protected byte[] Apply(byte[] request)
        {
            byte function = request[0];
            if (function != 3 && function != 6 && function != 16)
                return Error(function, IllegalFunction);
            if (request.Length < 5)
                return Error(function, IllegalDataValue);

            int start = Word(request, 1);
            int count = function == 6 ? 1 : Word(request, 3);
            bool validLength = function == 3 ? request.Length == 5 && count >= 1 && count <= 125
                : function == 6 ? request.Length == 5
                : count >= 1 && count <= 123 && request.Length == 6 + 2 * count && request[5] == 2 * count;
            if (!validLength)
                return Error(function, IllegalDataValue);
            // The last slot holds the highest address, Count - 2.
            if (start + count > DataStore.HoldingRegisters.Count - 1)
                return Error(function, IllegalDataAddress);

            if (function == 3)
            {
                byte[] reply = new byte[2 + 2 * count];
                reply[0] = function;
                reply[1] = (byte)(2 * count);
                lock (DataStore.SyncRoot)
                {
                    for (int i = 0; i < count; i++)
                    {
                        ushort value = DataStore.HoldingRegisters[start + i + 1];
                        reply[2 + 2 * i] = (byte)(value >> 8);
                        reply[3 + 2 * i] = (byte)value;
                    }
                }
                return reply;
            }

            ushort[] values = new ushort[count];
            int offset = function == 6 ? 3 : 6;
            for (int i = 0; i < count; i++)
                values[i] = (ushort)Word(request, offset + 2 * i);

            lock (DataStore.SyncRoot)
            {
                for (int i = 0; i < count; i++)
                    DataStore.HoldingRegisters[start + i + 1] = values[i];
            }

            if (RegistersWritten != null)
                RegistersWritten(this, new RegistersWrittenEventArgs(start, values));

            // Function 6 echoes the request; function 16 answers with its address and quantity.
            byte[] written = new byte[5];
            Array.Copy(request, written, 5);
            return written;
        }

        private static int Word(byte[] bytes, int index)
        {
            return (bytes[index] << 8) | bytes[index + 1];
        }

        private static byte[] Error(byte function, byte code)
        {
            return new byte[] { (byte)(function | 0x80), code };
        }
    }

    public class ModbusTcpSlave : ModbusSlave
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _masters = new List<TcpClient>();

        private ModbusTcpSlave(byte unitId, TcpListener listener) : base(unitId)
        {
            _listener = listener;
        }

        /// <summary>
        /// The listener must be started already; the slave accepts masters on it.
        /// </summary>
        public static ModbusTcpSlave CreateTcp(byte unitId, TcpListener tcpListener)
        {
            return new ModbusTcpSlave(unitId, tcpListener);
        }

        /// <summary>
        /// A copy of the masters connected now.
        /// </summary>
        public TcpClient[] Masters
        {
            get { lock (_masters) { return _masters.ToArray(); } }
        }

        public override void Listen()
        {
            new Thread(Accept) { Name = "ModbusTcpSlave.Accept", IsBackground = true }.Start();
        }

        public override void Dispose()
        {
            _listener.Stop();
            foreach (TcpClient master in Masters)
                master.Close();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient master;
                try
                {
                    master = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                lock (_masters)
                {
                    _masters.Add(master);
                }
                new Thread(() => Serve(master)) { Name = "ModbusTcpSlave.Master", IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers one master's requests until it disconnects or sends a frame that is not Modbus
        /// TCP. A request for another unit id gets no answer.
        /// </summary>
        private void Serve(TcpClient master)
        {
            try
            {
                NetworkStream stream = master.GetStream();
                byte[] header = new byte[7];
                while (ReadFully(stream, header))
                {
                    int length = (header[4] << 8) | header[5];
                    if (header[2] != 0 || header[3] != 0 || length < 2 || length > 254)
                        break;

                    byte[] request = new byte[length - 1];
                    if (!ReadFully(stream, request))
                        break;
                    if (header[6] != UnitId)
                        continue;

                    byte[] reply = Apply(request);
                    byte[] frame = new byte[7 + reply.Length];
                    // Same transaction id, protocol id and unit id; the length counts the unit id.
                    Array.Copy(header, frame, 7);
                    frame[4] = (byte)((reply.Length + 1) >> 8);
                    frame[5] = (byte)(reply.Length + 1);
                    reply.CopyTo(frame, 7);
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                // The connection was closed or broken; the master is dropped.
            }
            finally
            {
                lock (_masters)
                {
                    _masters.Remove(master);
                }
                master.Close();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int read = stream.Read(buffer, offset, buffer.Length - offset);
                if (read <= 0)
                    return false;
                offset += read;
            }
            return true;
        }
    }
}

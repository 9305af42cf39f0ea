using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Dravilia.Network;
using Synolio.Dravilia.Modbus;
using Xunit;

// ModbusServer and DraviliaClient are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Wait
{
    public static void Until(Func<bool> condition, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// A Modbus TCP master on loopback, talking to the program's server on the configured port.
/// </summary>
internal static class ModbusMaster
{
    /// <summary>
    /// Sends one request PDU (function code and data) and returns the reply PDU.
    /// </summary>
    public static byte[] Request(params byte[] pdu)
    {
        return Request(int.Parse(ConfigurationManager.AppSettings["ModbusPort"]), pdu);
    }

    public static byte[] Request(int port, byte[] pdu)
    {
        using (var client = new TcpClient())
        {
            Wait.Until(() =>
            {
                try { client.Connect(IPAddress.Loopback, port); return true; }
                catch (SocketException) { return false; }
            });
            client.ReceiveTimeout = 5000;
            var stream = client.GetStream();
            var frame = new byte[7 + pdu.Length];
            frame[1] = 42;
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = ModbusServer.UnitId;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);

            var header = ReadExactly(stream, 7);
            Assert.Equal(42, header[1]);
            return ReadExactly(stream, header[5] - 1);
        }
    }

    public static ushort[] Read(int address, int count)
    {
        return Read(int.Parse(ConfigurationManager.AppSettings["ModbusPort"]), address, count);
    }

    public static ushort[] Read(int port, int address, int count)
    {
        var reply = Request(port, new byte[] { 3, (byte)(address >> 8), (byte)address, 0, (byte)count });
        Assert.Equal(3, reply[0]);
        var values = new ushort[count];
        for (var i = 0; i < count; i++)
            values[i] = (ushort)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
        return values;
    }

    public static void Write(int address, params ushort[] values)
    {
        var pdu = new byte[6 + 2 * values.Length];
        pdu[0] = 16;
        pdu[1] = (byte)(address >> 8);
        pdu[2] = (byte)address;
        pdu[4] = (byte)values.Length;
        pdu[5] = (byte)(2 * values.Length);
        for (var i = 0; i < values.Length; i++)
        {
            pdu[6 + 2 * i] = (byte)(values[i] >> 8);
            pdu[7 + 2 * i] = (byte)values[i];
        }
        Assert.Equal(16, Request(pdu)[0]);
    }

    public static byte[] ReadExactly(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var offset = 0; offset < count;)
        {
            var read = stream.Read(buffer, offset, count - offset);
            Assert.True(read > 0, "connection closed");
            offset += read;
        }
        return buffer;
    }
}

/// <summary>
/// Stands where the BOSS CommLayer would: listens on the configured port for the program's client.
/// </summary>
internal sealed class CommLayerPeer : IDisposable
{
    private readonly TcpListener _listener;
    private TcpClient _client;
    private Messenger _messenger;

    public bool AnswerKeepAlives = true;

    public CommLayerPeer()
    {
        _listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["CommLayerPort"]));
        _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listener.Start();
    }

    /// <summary>
    /// Takes the client's next connection and returns its first message; whileWaiting runs
    /// meanwhile, as a window's messages must be handled while its client connects.
    /// </summary>
    public Message Accept(Action whileWaiting = null)
    {
        var accepting = _listener.AcceptTcpClientAsync();
        Wait.Until(() =>
        {
            if (whileWaiting != null)
                whileWaiting();
            return accepting.IsCompleted;
        }, 15000);
        if (_client != null)
            _client.Close();
        _client = accepting.Result;
        _messenger = new Messenger(IDs.CommLayer, _client.GetStream());
        return Next(m => true);
    }

    /// <summary>
    /// The next message that matches, or null when none came in time. Keep-alives are answered
    /// as the client expects; the client's acks of measurements and other messages are passed over.
    /// </summary>
    public Message Next(Func<Message, bool> match, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < deadline)
        {
            var message = _messenger.ReadMsg();
            if (message == null)
                Thread.Sleep(10);
            else if (AnswerKeepAlives && message.CommandType == CommandTypes.Event && message.CommandField == (byte)CommandFields.Events.KeepAlive)
                _messenger.SendNACK(message);
            else if (!(message.Reply == Replies.ACK && message.CommandType == CommandTypes.Measurement && message.CommandField == 1) && match(message))
                return message;
        }
        return null;
    }

    /// <summary>
    /// Sends a measurement the way the CommLayer does: the path, then the items from TimestampYear on.
    /// </summary>
    public void SendMeasurement(int path, params float[] items)
    {
        using (var data = new MemoryStream())
        using (var writer = new BinaryWriter(data))
        {
            writer.Write(path);
            for (var item = 1; item <= items.Length; item++)
            {
                if (item == (int)MessageStructure.Items.Dravilia_PathNumberLoopback)
                    writer.Write((int)items[item - 1]);
                else
                    writer.Write(items[item - 1]);
            }
            _messenger.SendMessage(Replies.ACK, CommandTypes.Measurement, 1, data.ToArray());
        }
    }

    public void Dispose()
    {
        if (_client != null)
            _client.Close();
        _listener.Stop();
    }
}

/// <summary>
/// The service as its host runs it, through MainService's OnStart and OnStop, linked to a peer.
/// </summary>
internal sealed class RunningService : IDisposable
{
    private readonly MainService _service = new MainService();

    public readonly CommLayerPeer Peer = new CommLayerPeer();
    public readonly Message FirstMessage;

    public RunningService()
    {
        Call("OnStart", new object[] { new string[0] });
        FirstMessage = Peer.Accept();
        // Values stored by earlier tests are sent again on connecting; they are passed over here.
        Peer.Next(m => false, 300);
        ModbusMaster.Read(0, 1);
    }

    public void Dispose()
    {
        Call("OnStop");
        Peer.Dispose();
        _service.Dispose();
    }

    private void Call(string name, params object[] arguments)
    {
        typeof(MainService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_service, arguments);
    }
}

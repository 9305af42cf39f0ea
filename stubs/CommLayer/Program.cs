// Stand-in for the analyzer's BOSS CommLayer (a server that can't be had here), for trying the
// program by hand: a console TCP server speaking the framed protocol of Dravilia.Network.
//   CommLayer.exe PORT
// It listens on 127.0.0.1:PORT and talks to the client that connected last. Each line on standard
// input is one measurement: whitespace-separated numbers, the path number first, then the item
// values in MessageStructure.Items order (fewer are allowed). It prints each message it receives
// and answers each keep-alive with a NACK, which the client takes as the acknowledgement.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Dravilia.Network;

internal static class Program
{
    /// <summary>
    /// MessageStructure item sent as an Int32; every other item after the path is a float.
    /// </summary>
    private const int IntegerItem = 63;

    private static readonly object SendLock = new object();
    private static Messenger _messenger;

    private static void Main(string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0], CultureInfo.InvariantCulture));
        listener.Start();
        Console.WriteLine("CommLayer listening on {0}", listener.LocalEndpoint);
        new Thread(() => Accept(listener)) { IsBackground = true }.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
                SendMeasurement(line);
        }

        // Without more input the link is still served.
        Thread.Sleep(Timeout.Infinite);
    }

    private static void Accept(TcpListener listener)
    {
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Console.WriteLine("client connected from {0}", client.Client.RemoteEndPoint);
            var messenger = new Messenger(IDs.CommLayer, client.GetStream());
            lock (SendLock)
            {
                _messenger = messenger;
            }
            new Thread(() => Receive(client, messenger)) { IsBackground = true }.Start();
        }
    }

    private static void Receive(TcpClient client, Messenger messenger)
    {
        try
        {
            while (!(client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0))
            {
                var message = messenger.ReadMsg();
                if (message == null)
                {
                    Thread.Sleep(20);
                    continue;
                }

                Console.WriteLine("received: reply {0}, id {1}, command type {2}, command field {3}, data [{4}]",
                    message.Reply, (byte)message.ID, message.CommandType, message.CommandField,
                    string.Join(" ", message.Data));

                if (message.Reply == Replies.InitialMessage && message.CommandType == CommandTypes.Event
                    && message.CommandField == (byte)CommandFields.Events.KeepAlive)
                {
                    lock (SendLock)
                    {
                        messenger.SendNACK(message);
                    }
                }
            }
        }
        catch (IOException)
        {
        }
        Console.WriteLine("client disconnected");
        client.Close();
    }

    private static void SendMeasurement(string line)
    {
        var numbers = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        using (var data = new MemoryStream())
        using (var writer = new BinaryWriter(data))
        {
            try
            {
                writer.Write((int)double.Parse(numbers[0], CultureInfo.InvariantCulture));
                for (var item = 1; item < numbers.Length; item++)
                {
                    var value = double.Parse(numbers[item], CultureInfo.InvariantCulture);
                    if (item == IntegerItem)
                        writer.Write((int)value);
                    else
                        writer.Write((float)value);
                }
            }
            catch (FormatException)
            {
                Console.WriteLine("not a measurement: {0}", line);
                return;
            }

            lock (SendLock)
            {
                if (_messenger == null)
                {
                    Console.WriteLine("no client connected");
                    return;
                }
                try
                {
                    _messenger.SendMessage(Replies.ACK, CommandTypes.Measurement, (byte)CommandFields.Events.Measurement, data.ToArray());
                    Console.WriteLine("sent measurement: path {0}, {1} items", numbers[0], numbers.Length - 1);
                }
                catch (IOException)
                {
                    Console.WriteLine("the client is gone");
                }
            }
        }
    }
}

/*
 * Runs the service against its comm-layer peer and checks how each measurement message turns into
 * 16-bit registers that a Modbus master reads back. It also covers MessageStructure's scaling,
 * reconnection after unanswered keep-alives and Messenger's frame splitting. Register updates
 * arrive asynchronously, so each test waits on the message watchdog or on a known register value
 * before reading. Items and Item build a full payload in which every item holds its own enum
 * number unless set, so a value in the wrong register shows up as a wrong number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Dravilia.Network;
using Synolio.Dravilia.Modbus;
using Xunit;

public class MeasurementTests
{
    /// <summary>
    /// Register counting processed measurements; it rises by one per message.
    /// </summary>
    private const int MessageWatchdog = 63;

    /// <summary>
    /// Items from TimestampYear on, each item's value its own number unless set.
    /// </summary>
    private static float[] Items(params KeyValuePair<MessageStructure.Items, float>[] values)
    {
        // Enum item k goes to slot k − 1, so slot 0 holds item 1 with value 1.
        var items = Enumerable.Range(1, MessageStructure.NumberOfItems - 1).Select(i => (float)i).ToArray();
        foreach (var value in values)
            items[(int)value.Key - 1] = value.Value;
        return items;
    }

    private static KeyValuePair<MessageStructure.Items, float> Item(MessageStructure.Items item, float value)
    {
        return new KeyValuePair<MessageStructure.Items, float>(item, value);
    }

    [Fact]
    public void MeasurementFromTheCommLayer_IsScaledIntoTheMappedRegisters()
    {
        using (var service = new RunningService())
        {
            // On connecting, the client first asks the peer to continue measuring.
            Assert.Equal(CommandTypes.Measurement, service.FirstMessage.CommandType);
            Assert.Equal((byte)Functions.DraviliaContinueMeasuring, service.FirstMessage.CommandField);
            service.Peer.SendMeasurement(3, Items());
            // The new server's watchdog register reads 0 until the first measurement's count.
            Wait.Until(() => ModbusMaster.Read(MessageWatchdog, 1)[0] != 0);
            // The count after the first measurement is kept so the next wait can see exactly one
            // more.
            var watchdog = ModbusMaster.Read(MessageWatchdog, 1)[0];

            // Overrides: a half-day timestamp, an out-of-range temperature, a CO reading and a
            // path loopback of 7.
            service.Peer.SendMeasurement(4, Items(
                Item(MessageStructure.Items.TimestampFracDay, 0.5f),
                Item(MessageStructure.Items.TempF, 40000f),
                Item(MessageStructure.Items.CO_ppm, 1000f),
                Item(MessageStructure.Items.Dravilia_PathNumberLoopback, 7f)));
            // Waiting for watchdog + 1 guarantees the registers read next hold this second
            // measurement.
            Wait.Until(() => ModbusMaster.Read(MessageWatchdog, 1)[0] == watchdog + 1);

            var registers = ModbusMaster.Read(0, 71);
            // The measurement's first argument lands in register 0.
            Assert.Equal(4, registers[0]);
            // The fraction 0.5 is stored as 5000.
            Assert.Equal(5000, registers[2]);
            // 40000 exceeds a signed 16-bit register and is clamped to 32767.
            Assert.Equal(32767, registers[3]);
            // CO_ppm 1000 is stored as 160 under its mapped scale.
            Assert.Equal(160, registers[9]);
            // An item left at its default keeps its enum number, 61.
            Assert.Equal(61, registers[61]);
            // Items after ProcessFlagRegister sit two places on, past the two watchdogs.
            Assert.Equal(62, registers[64]);
            // The loopback value 7 is written through unscaled.
            Assert.Equal(7, registers[65]);
            // The client also records the path number of the last measurement.
            Assert.Equal(4, DraviliaClient.Instance.LastPathNumber);
        }
    }

    [Fact]
    public void ShortMeasurement_WritesTheItemsItHasAndReportsTheMissingOnes()
    {
        var reported = new List<string>();
        // Debug messages are collected to check which items the client reports as missing.
        EventHandler onDebug = (sender, e) => reported.Add(((EventArgsDebug)e).Message);
        DraviliaClient.Instance.DEBUG_OnMessageSent += onDebug;
        try
        {
            using (var service = new RunningService())
            {
                service.Peer.SendMeasurement(3, Items());
                // A full measurement first, so register 3 holds 3 before the short one overwrites
                // it.
                Wait.Until(() => ModbusMaster.Read(3, 1)[0] == 3);

                // This measurement carries only two items.
                service.Peer.SendMeasurement(5, 11f, 0.25f);
                Wait.Until(() => ModbusMaster.Read(0, 1)[0] == 5);
                // The items it has are written, 11 and 0.25 → 2500, and registers for absent items
                // become 0 instead of keeping their earlier 3.
                Assert.Equal(new ushort[] { 5, 11, 2500, 0, 0 }, ModbusMaster.Read(0, 5));
                // Only absent items are reported, so the timestamp fraction, which was present, is
                // not.
                Assert.Contains("TempF WAS NOT PRESENT IN THE MESSAGE", reported);
                Assert.DoesNotContain("TimestampFracDay WAS NOT PRESENT IN THE MESSAGE", reported);
            }
        }
        finally
        {
            DraviliaClient.Instance.DEBUG_OnMessageSent -= onDebug;
        }
    }

    [Fact]
    public void GetModbusRegistries_DividesRoundsTakesLog10AndClamps()
    {
        var values = new float[MessageStructure.NumberOfItems];
        // Scale "1" for every slot except the ones set below.
        var scales = Enumerable.Range(0, values.Length).ToDictionary(i => i, i => (object)"1");
        values[1] = 2.5f;
        values[2] = -2.5f;
        values[3] = 1e6f;
        values[4] = -1e6f;
        values[5] = float.NaN;
        values[6] = 12.34f;
        scales[6] = "0.01";
        values[7] = 1e-3f;
        scales[7] = "log10";
        values[8] = 0f;
        scales[8] = "log10";
        values[9] = float.NaN;
        scales[9] = "log10";
        var message = new MessageStructure();
        // A full-length array is accepted.
        Assert.True(message.SetValues(values));

        var registers = message.GetModbusRegistries(scales);

        Assert.Equal(MessageStructure.NumberOfItems, registers.Length);
        // Rounding goes away from zero: 2.5 → 3, −2.5 → −3 (65533). ±1e6 clamp to 32767 and −32768
        // (32768), as does NaN. 12.34 divided by 0.01 gives 1234. Under log10, 1e-3 gives 100,
        // while 0 and NaN both give 65535.
        Assert.Equal(new ushort[] { 0, 3, unchecked((ushort)-3), 32767, 32768, 32768, 1234, 100, 65535, 65535 }, registers.Take(10));
        // An array longer than the item count is refused.
        Assert.False(message.SetValues(new float[MessageStructure.NumberOfItems + 1]));
    }

    [Fact]
    public void HeatStatusFeedback_RoundsAndClampsTheHeatStatusLoopbackItem()
    {
        var message = new MessageStructure();
        var values = new float[MessageStructure.NumberOfItems];
        // The message keeps this array itself, so the writes below are seen without another
        // SetValues.
        message.SetValues(values);

        values[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback] = 3.6f;
        values[(int)MessageStructure.Items.AlCh5_AD_Offset] = 9f;
        // 3.6 rounds to 4; the AD offset item set alongside does not enter the feedback.
        Assert.Equal(4, message.HeatStatusFeedback);
        values[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback] = -2.5f;
        // −2.5 rounds away from zero to −3, carried as 65533.
        Assert.Equal(unchecked((ushort)-3), message.HeatStatusFeedback);
        values[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback] = 1e9f;
        // Large values clamp to 32767.
        Assert.Equal(32767, message.HeatStatusFeedback);

        // A shorter set that follows leaves the rest at zero and the earlier array as it was.
        message.SetValues(new float[] { 1, 2 });
        Assert.Equal(new float[] { 1, 2, 0 }, message.Values.Take(3));
        Assert.Equal(0, message.Values[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback]);
        Assert.Equal(0, values[0]);
    }

    [Fact]
    public void UnansweredKeepAlive_MakesTheClientReconnectAndKeepTheNewLinkAlive()
    {
        Func<Message, bool> keepAlive = m => m.Reply == Replies.InitialMessage && m.CommandType == CommandTypes.Event
            && m.CommandField == (byte)CommandFields.Events.KeepAlive;
        using (var service = new RunningService())
        {
            // With keep-alives unanswered, the client must notice the dead link by itself.
            service.Peer.AnswerKeepAlives = false;
            // The 13-second wait must cover the client's keep-alive interval.
            Assert.NotNull(service.Peer.Next(keepAlive, 13000));

            // The client reconnects, and its first message on the new link is a measurement.
            Assert.Equal(CommandTypes.Measurement, service.Peer.Accept().CommandType);
            // Keep-alives continue on the new link.
            Assert.NotNull(service.Peer.Next(keepAlive, 13000));
        }
    }

    [Fact]
    public void ReadMsg_SplitsFramesAndRefusesBadLengths()
    {
        // Port 0 lets the OS pick a free port, read back below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var writer = new TcpClient("127.0.0.1", port))
            using (var reader = listener.AcceptTcpClient())
            {
                var messenger = new Messenger(IDs.CommLayer, reader.GetStream());
                // With nothing received yet, ReadMsg returns null without blocking.
                Assert.Null(messenger.ReadMsg());

                var first = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.NOTIFY, 15, new byte[] { 3, 0, 0, 0 }).RawBytes;
                var second = new Message(Replies.ACK, IDs.CommLayer, CommandTypes.SET_ATTR, 5, null).RawBytes;
                var stream = writer.GetStream();
                // Both frames arrive in one write, so ReadMsg must split them.
                stream.Write(first.Concat(second).ToArray(), 0, first.Length + second.Length);
                Wait.Until(() => reader.Available > 0);

                var message = messenger.ReadMsg();
                Assert.Equal(Replies.OK, message.Reply);
                Assert.Equal(IDs.SYNOLIO_DRAVILIA_MODBUS, message.ID);
                Assert.Equal(CommandTypes.NOTIFY, message.CommandType);
                Assert.Equal(15, message.CommandField);
                Assert.Equal(new byte[] { 3, 0, 0, 0 }, message.Data);
                message = messenger.ReadMsg();
                Assert.Equal(CommandTypes.SET_ATTR, message.CommandType);
                // A message built with null data reads back with empty data.
                Assert.Empty(message.Data);

                // A frame whose length field says 3 is refused with an IOException.
                stream.Write(new byte[] { 3, 0, 0, 0 }, 0, 4);
                Wait.Until(() => reader.Available > 0);
                Assert.Throws<IOException>(() => messenger.ReadMsg());

                // A frame announcing 10 bytes but followed by only 3 before the writer closes also
                // gives an IOException.
                stream.Write(new byte[] { 10, 0, 0, 0, 1, 2, 3 }, 0, 7);
                writer.Client.Shutdown(SocketShutdown.Send);
                Wait.Until(() => reader.Available > 0);
                Assert.Throws<IOException>(() => messenger.ReadMsg());
            }
        }
        finally
        {
            listener.Stop();
        }
    }
}

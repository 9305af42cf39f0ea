/*
 * Runs the service through RunningService, writes the instruction registers through a Modbus
 * master and checks what the CommLayerPeer receives. The tests cover which command type and field
 * each register produces, the layout of its data and which values send nothing. They also cover
 * which stored values are sent again after a reconnect, or after a measurement whose loopback
 * differs. Peer.Next passes over messages that don't match, so a test that reads several messages
 * in a row also fixes their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dravilia.Network;
using Synolio.Dravilia.Modbus;
using Xunit;

public class InstructionTests
{
    /// <summary>
    /// Map positions of the instruction registers, which are also their protocol addresses.
    /// </summary>
    private const int HeatStatus = 100;
    private const int PathNumber = 101;
    private const int MaxMesTime = 102;
    private const int InstructionToRack = 103;

    /// <summary>
    /// Match for Peer.Next by command type and field only.
    /// </summary>
    private static Func<Message, bool> Is(CommandTypes type, byte field)
    {
        return m => m.CommandType == type && m.CommandField == field;
    }

    [Fact]
    public void PathNumberWrittenByAMaster_ReachesTheAnalyzer()
    {
        using (var service = new RunningService())
        {
            ModbusMaster.Write(PathNumber, 7);

            var message = service.Peer.Next(Is(CommandTypes.SET_ATTR, 1));
            Assert.Equal(Replies.OK, message.Reply);
            Assert.Equal(IDs.SYNOLIO_DRAVILIA_MODBUS, message.ID);
            // Fifty bytes: the path number, then 49 zero bytes.
            Assert.Equal(new byte[] { 7 }.Concat(new byte[49]), message.Data);
        }
    }

    [Fact]
    public void EachInstructionRegister_SendsItsOwnNotification()
    {
        using (var service = new RunningService())
        {
            DraviliaClient.Instance.LastPathNumber = 2;
            // One function 16 write covers all four registers, 100 to 103, so it yields four
            // notifications, read below in this order.
            ModbusMaster.Write(HeatStatus, 3, 12, 2500, 300);

            Assert.Equal(BitConverter.GetBytes(3), service.Peer.Next(Is(CommandTypes.NOTIFY, 15)).Data);
            Assert.Equal(12, service.Peer.Next(Is(CommandTypes.SET_ATTR, 1)).Data[0]);
            // The int path 2 set above, then the register value 2500 as the double 2.5.
            Assert.Equal(BitConverter.GetBytes(2).Concat(BitConverter.GetBytes(2.5)), service.Peer.Next(Is(CommandTypes.SET_ATTR, 5)).Data);
            Assert.Equal(new byte[] { 1, 2, 0 }, service.Peer.Next(Is(CommandTypes.SET_ATTR, 1)).Data.Take(3));
        }
    }

    [Fact]
    public void InstructionToRack_SendsOnly100_200And300()
    {
        var reported = new List<EventArgsDebug>();
        EventHandler onDebug = (sender, e) => reported.Add((EventArgsDebug)e);
        DraviliaClient.Instance.DEBUG_OnMessageSent += onDebug;
        try
        {
            using (var service = new RunningService())
            {
                ModbusMaster.Write(InstructionToRack, 100);
                // Only the first two bytes are checked: 100 gives 0, 0 and 200 gives 1, 0.
                Assert.Equal(new byte[] { 0, 0 }, service.Peer.Next(Is(CommandTypes.SET_ATTR, 1)).Data.Take(2));
                ModbusMaster.Write(InstructionToRack, 200);
                Assert.Equal(new byte[] { 1, 0 }, service.Peer.Next(Is(CommandTypes.SET_ATTR, 1)).Data.Take(2));

                ModbusMaster.Write(InstructionToRack, 150);
                // The value 150 sends nothing within 700 ms and shows up only as a debug report
                // marked INVALID VALUE.
                Assert.Null(service.Peer.Next(m => true, 700));
                Assert.Contains(reported, e => e.Message.Contains("INVALID VALUE") && e.Message.Contains("150"));
                Assert.Equal(EventArgsDebugType.MessageToDravilia_Permissive_ReadMainPath, reported.First(e => e.Message.Contains("200")).EventType);
            }
        }
        finally
        {
            // In finally, as DraviliaClient.Instance outlives the test and would keep the handler.
            DraviliaClient.Instance.DEBUG_OnMessageSent -= onDebug;
        }
    }

    [Fact]
    public void SameValueAgainOrAPathAbove255_SendsNothing()
    {
        using (var service = new RunningService())
        {
            ModbusMaster.Write(HeatStatus, 4);
            Assert.NotNull(service.Peer.Next(Is(CommandTypes.NOTIFY, 15)));
            // Writing the stored value again sends nothing, and neither does a path number of 256.
            ModbusMaster.Write(HeatStatus, 4);
            ModbusMaster.Write(PathNumber, 256);
            Assert.Null(service.Peer.Next(m => true, 700));
        }
    }

    [Fact]
    public void Reconnect_SendsTheLastValuesAgain()
    {
        using (var service = new RunningService())
        {
            // The values are stored once sent, before the master's write is answered.
            ModbusMaster.Write(HeatStatus, 5, 9, 1500, 100);
            ModbusMaster.Write(InstructionToRack, 200);

            // Stopping and starting the client makes it connect again; its first message is a
            // measurement.
            DraviliaClient.Instance.Stop();
            DraviliaClient.Instance.Start();
            Assert.Equal(CommandTypes.Measurement, service.Peer.Accept().CommandType);

            var resent = new List<Message>();
            Message message;
            // Collects everything that arrives until 700 ms pass without a message.
            while ((message = service.Peer.Next(m => true, 700)) != null)
                resent.Add(message);
            Assert.Contains(resent, m => m.CommandType == CommandTypes.NOTIFY && m.Data[0] == 5);
            Assert.Contains(resent, m => m.CommandType == CommandTypes.SET_ATTR && m.CommandField == 1 && m.Data.Take(2).SequenceEqual(new byte[] { 9, 0 }));
            // The double sits after the four-byte int path: 1500 came back as 1.5.
            Assert.Contains(resent, m => m.CommandType == CommandTypes.SET_ATTR && m.CommandField == 5 && BitConverter.ToDouble(m.Data, 4) == 1.5);
            Assert.Contains(resent, m => m.CommandType == CommandTypes.SET_ATTR && m.CommandField == 1 && m.Data.Take(2).SequenceEqual(new byte[] { 1, 0 }));
        }
    }

    [Fact]
    public void MeasurementWithAnotherHeatStatus_SendsTheStoredOneAgain()
    {
        using (var service = new RunningService())
        {
            ModbusMaster.Write(HeatStatus, 6);
            Assert.NotNull(service.Peer.Next(Is(CommandTypes.NOTIFY, 15)));

            // One entry per item after the path, which SendMeasurement writes first; item n goes
            // to index n - 1.
            var items = new float[MessageStructure.NumberOfItems - 1];
            items[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback - 1] = 6f;
            service.Peer.SendMeasurement(1, items);
            // A loopback equal to the stored 6 sends nothing.
            Assert.Null(service.Peer.Next(Is(CommandTypes.NOTIFY, 15), 700));

            items[(int)MessageStructure.Items.Dravilia_HeatStatusLoopback - 1] = 2f;
            service.Peer.SendMeasurement(1, items);
            // A loopback of 2 differs from the stored 6, so 6 is sent again.
            Assert.Equal(BitConverter.GetBytes(6), service.Peer.Next(Is(CommandTypes.NOTIFY, 15)).Data);
        }
    }
}

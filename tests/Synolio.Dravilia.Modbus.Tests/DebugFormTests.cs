/*
 * Drives the debug window through its controls while the process-wide DraviliaClient and
 * ModbusServer run under it. xUnit builds a new instance for each test, so each test has a freshly
 * shown form. Dispose closes it and, by reflection, nulls two private event fields of
 * DraviliaClient.Instance, which drops every handler on them, the window's included.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Synolio.Dravilia.Modbus;
using Xunit;

/// <summary>
/// The debug window as Program.Main opens it (under an X display).
/// </summary>
public class DebugFormTests : IDisposable
{
    private readonly DebugForm _form = new DebugForm();

    public DebugFormTests()
    {
        _form.Show();
    }

    public void Dispose()
    {
        _form.Close();
        _form.Dispose();
        // The window subscribes to the client for its lifetime, which in the program is the process's.
        foreach (var name in new[] { "DEBUG_OnMessageSent", "OnMeassurmentProcessed" })
            typeof(DraviliaClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(DraviliaClient.Instance, null);
    }

    /// <summary>
    /// Searches nested containers too; Single fails the test if the name is missing or is used by
    /// more than one control.
    /// </summary>
    private T Find<T>(string name) where T : Control
    {
        return (T)_form.Controls.Find(name, true).Single();
    }

    /// <summary>
    /// Unlike Wait.Until, each pass runs Application.DoEvents, so work the form queues to its own
    /// thread (the test's thread) gets done; without it the wait would run out.
    /// </summary>
    private static void PumpUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private string Status()
    {
        return ((StatusStrip)Find<Control>("statusStrip1")).Items[0].Text;
    }

    [Fact]
    public void StartAndAMeasurement_FillTheFirstSampleColumns()
    {
        var grid = Find<DataGridView>("dataGridView1");
        // Records the thread of every change to the grid's DataView, checked once the measurement
        // is shown.
        var writers = new List<int>();
        ((DataView)grid.DataSource).ListChanged += (sender, e) => writers.Add(Thread.CurrentThread.ManagedThreadId);
        using (var peer = new CommLayerPeer())
        {
            Find<Button>("btnStart").PerformClick();
            try
            {
                Assert.Equal("Started", Status());
                peer.Accept(Application.DoEvents);
                peer.SendMeasurement(2, 1.5f, 0.5f, 40000f);

                var tempF = grid.Rows[(int)MessageStructure.Items.TempF];
                // The cell holds DBNull until the measurement is shown.
                PumpUntil(() => tempF.Cells["Dravilia_Sample1"].Value is float);
                Assert.Equal("TempF", tempF.Cells["Name"].Value);
                Assert.Equal(40000f, tempF.Cells["Dravilia_Sample1"].Value);
                Assert.Equal(32767f, tempF.Cells["Modbus_Sample1"].Value);
                Assert.Equal(5000f, grid.Rows[(int)MessageStructure.Items.TimestampFracDay].Cells["Modbus_Sample1"].Value);
                // Only one measurement was sent, so the second sample column is still empty.
                Assert.Equal(DBNull.Value, tempF.Cells["Dravilia_Sample2"].Value);
                Assert.EndsWith(" ms", Find<Label>("lblTimeStamp").Text);
                // The grid is only changed from the window's own thread.
                Assert.All(writers, writer => Assert.Equal(Thread.CurrentThread.ManagedThreadId, writer));
            }
            finally
            {
                // In finally, so a failed assertion does not leave the server running for later
                // tests.
                Find<Button>("btnStop").PerformClick();
            }
            Assert.Equal("Stopped", Status());
            Assert.False(ModbusServer.Instance.IsRunning);
        }
    }

    [Fact]
    public void Filter_KeepsRowsWhoseNameHoldsTheTextTakenLiterally()
    {
        var filter = Find<TextBox>("txtFilter");
        var grid = Find<DataGridView>("dataGridView1");

        // The grid is checked right after the change, with no pumping; 12 names contain the text.
        filter.Text = "_Pct";
        Assert.Equal(12, grid.Rows.Count);
        Assert.All(grid.Rows.Cast<DataGridViewRow>(), row => Assert.Contains("_Pct", (string)row.Cells["Name"].Value));

        // Each is special in DataView row filter syntax; none matches, so each is taken as plain
        // text.
        foreach (var text in new[] { "%", "*", "[", "]", "'", "RESERVED[1]" })
        {
            filter.Text = text;
            Assert.Equal(0, grid.Rows.Count);
        }

        filter.Text = "";
        // An empty filter brings back all 104 rows.
        Assert.Equal(104, grid.Rows.Count);
    }

    [Fact]
    public void MessageList_ShowsOnlyTheCheckedTypes()
    {
        var tracked = Find<CheckedListBox>("lstBoxMessagesToTrack");
        var messages = Find<ListBox>("lstMessages");
        // Calling the protected OnMouseUp raises MouseUp on the list, which SetItemChecked alone
        // does not.
        Action checkedChanged = () => typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(tracked, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
        // An invalid instruction to rack is reported as a StopReading event and sends nothing.
        Action report = () => DraviliaClient.Instance.SendDraviliaNotification(SYNOLIO_DraviliaNotification.PermisiveInstructionToRack, 150);

        report();
        Assert.Empty(messages.Items);

        tracked.SetItemChecked(tracked.Items.IndexOf(EventArgsDebugType.MessageToDravilia_Permissive_StopReading), true);
        checkedChanged();
        report();
        Assert.Single(messages.Items);
        Assert.Contains("INVALID VALUE", (string)messages.Items[0]);

        tracked.SetItemChecked(tracked.Items.IndexOf(EventArgsDebugType.MessageToDravilia_Permissive_StopReading), false);
        checkedChanged();
        report();
        // The earlier line stays; the unchecked type adds no new one.
        Assert.Single(messages.Items);

        Find<Button>("btnClearMsgs").PerformClick();
        Assert.Empty(messages.Items);
    }
}

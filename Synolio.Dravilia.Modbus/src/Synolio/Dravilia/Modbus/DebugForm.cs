/*
 * A debug window that starts and stops the Modbus server and the Dravilia client together and
 * shows each processed measurement beside the holding registers it produced. The constructor reads
 * the map file to build message-to-register locations and scales, then fills a 104-row grid table
 * whose rows stand for register slots. Each measurement from the client fills one of five rotating
 * Dravilia columns; after WriteModbusRegistries stores it, the server's Registers snapshot fills
 * the matching Modbus column. Debug messages from the client are listed only for event types
 * checked in the list box.
 */
#region Using

using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Text;
using System.IO;

#endregion Using

namespace Synolio.Dravilia.Modbus
{
	/// <summary>
	/// Debug window, it's use is to graphically test modbus server, simulating an asynchronously receiving client.
	/// Responses should be seen on this window.
	/// </summary>
	public partial class DebugForm : Form
	{
		#region Fields

		/// <summary>
		/// Grid source: column 0 is the row name, columns 1-5 hold Dravilia samples and columns
		/// 6-10 hold Modbus samples, one row per register slot.
		/// </summary>
		DataTable _dt = new DataTable();
		/// <summary>
		/// Which sample pair the next measurement fills, from 0 to 4; Dravilia column is index+1,
		/// Modbus column index+6.
		/// </summary>
		int index = 0;

		/// <summary>
		/// True between a successful Start click and a stop, so repeated clicks do nothing.
		/// </summary>
		bool _running = false;
		/// <summary>
		/// Starts at MinValue, so the first interval shown is enormous.
		/// </summary>
		DateTime _previousSample = DateTime.MinValue;
		/// <summary>
		/// One flag per debug event type, all false after Load; read on the UI thread and rebuilt
		/// by SetMessageTracking.
		/// </summary>
		Dictionary<EventArgsDebugType, bool> _enabledEvents = new Dictionary<EventArgsDebugType, bool>();
		object _eventsSyncLock = new object();

		#region Modbus and Dravilia Map Reference Information

		/// <summary>
		/// Default view of _dt bound to the grid; the filter box sets its RowFilter.
		/// </summary>
		DataView dv;

		/// <summary>
		/// Keyed by zero-based message address, holding the field's div attribute as read; handed
		/// to GetModbusRegistries.
		/// </summary>
		Dictionary<int, object> _scales = null;
		/// <summary>
		/// Zero-based message address to zero-based Modbus address, used as the grid row here and
		/// passed to WriteModbusRegistries.
		/// </summary>
		Dictionary<int, int> _modbusLocations = null;


		#endregion

		#endregion

		#region Init and Load

		public DebugForm()
		{
			InitializeComponent();

			_dt.Columns.Add(new DataColumn("Name", typeof(string)));
			_dt.Columns.Add(new DataColumn("Dravilia_Sample1", typeof(float)));
			_dt.Columns.Add(new DataColumn("Dravilia_Sample2", typeof(float)));
			_dt.Columns.Add(new DataColumn("Dravilia_Sample3", typeof(float)));
			_dt.Columns.Add(new DataColumn("Dravilia_Sample4", typeof(float)));
			_dt.Columns.Add(new DataColumn("Dravilia_Sample5", typeof(float)));
			_dt.Columns.Add(new DataColumn("Modbus_Sample1", typeof(float)));
			_dt.Columns.Add(new DataColumn("Modbus_Sample2", typeof(float)));
			_dt.Columns.Add(new DataColumn("Modbus_Sample3", typeof(float)));
			_dt.Columns.Add(new DataColumn("Modbus_Sample4", typeof(float)));
			_dt.Columns.Add(new DataColumn("Modbus_Sample5", typeof(float)));

			_scales = new Dictionary<int, object>();
			_modbusLocations = new Dictionary<int, int>();

			DefineScales();

			// Rows 0-99 are general slots, rows 100-103 the instruction registers named below.
			for (int i = 0; i < 104; i++)
				_dt.Rows.Add(_dt.NewRow());

			// Row names come from casting the message address to MessageStructure.Items; two
			// fields on one Modbus address leave the later name.
			foreach (int number in _modbusLocations.Keys)
			{
				DataRow row = _dt.Rows[_modbusLocations[number]];
				row["Name"] = ((MessageStructure.Items)number).ToString();
			}

			// These two names overwrite any mapped name on rows 62 and 63.
			_dt.Rows[62]["Name"] = "SYNOLIO_InternalWatchdog";
			_dt.Rows[63]["Name"] = "SYNOLIO_DraviliaMessageWatchdog";

			// Rows among the first 100 still without a name become RESERVED1, RESERVED2 and so on,
			// in row order.
			int k = 1;
			for (int i = 0; i < 100; i++)
				if (_dt.Rows[i]["Name"].ToString().Length == 0)
				{
					_dt.Rows[i]["Name"] = String.Format("RESERVED{0}", k);
					k++;
				}

			_dt.Rows[100]["Name"] = "SYNOLIO_HeatStatus";
			_dt.Rows[101]["Name"] = "SYNOLIO_PathNumber";
			_dt.Rows[102]["Name"] = "SYNOLIO_MaxMesTime";
			_dt.Rows[103]["Name"] = "SYNOLIO_InstructionToRack";

			dv = _dt.DefaultView;
			dataGridView1.DataSource = dv;

		}

		/// <summary>
		/// Load map file and set scale for each channel read.
		/// </summary>
		void DefineScales()
		{
			string xmlMap = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/DraviliaModbusMap.xml");

			XmlDocument xml = new XmlDocument();
			xml.LoadXml(xmlMap);
			XPathNavigator navigator = xml.CreateNavigator();

			//Select root node (using the context of the root document node)
			navigator = navigator.SelectSingleNode("/DraviliaModbusMap");

			//Get Locations in HoldingRegister for FCodes and other Speceial Data
			string expr = "//field";
			XPathNodeIterator Nodes = navigator.Select(expr);

			while (Nodes.MoveNext())
			{
				string divisor = Nodes.Current.GetAttribute("div", string.Empty);
				// Map attributes are one-based, so MessageAddress "1" becomes key 0; fields with
				// MessageAddress 0 become -1 and are skipped below.
				int messageAddress = Convert.ToInt32(Nodes.Current.GetAttribute("MessageAddress", string.Empty)) - 1;
				int modbusAddress = Convert.ToInt32(Nodes.Current.GetAttribute("ModbusAddress", string.Empty)) - 1;

				if (messageAddress >= 0)
				{
					// Add throws on a repeated message address, which aborts construction of the
					// form.
					_scales.Add(messageAddress, divisor);
					_modbusLocations.Add(messageAddress, modbusAddress);
				}
			}

		}

		private void DebugForm_Load(object sender, EventArgs e)
		{
			toolStripStatusLabel1.Text = "Stopped";

			DraviliaClient.Instance.DEBUG_OnMessageSent += Instance_DEBUG_OnMessageSent;
			DraviliaClient.Instance.OnMeassurmentProcessed += new MeasurementReceivedEventHandler(DraviliaClient_OnMeassurmentProcessed);

			var values = Enum.GetValues(typeof(EventArgsDebugType));

			foreach (var s in values)
			{
				lstBoxMessagesToTrack.Items.Add(s);
				// Every event type is listed unchecked and starts disabled.
				_enabledEvents.Add((EventArgsDebugType)s, false);
			}
		}
		#endregion

		#region Methods
		/// <summary>
		/// Write modbus register values into data
		/// </summary>
		/// <param name="sender">Sender Object</param>
		/// <param name="message">Message sent</param>
		private void DraviliaClient_OnMeassurmentProcessed(object sender, MessageStructure message)
		{
			// The grid is bound to _dt, so the rows are written on the window's thread only.
			if (InvokeRequired)
			{
				// Invoke blocks the raising thread until the UI thread has handled this
				// measurement.
				Invoke(new MeasurementReceivedEventHandler(DraviliaClient_OnMeassurmentProcessed), sender, message);
				return;
			}

			DateTime currentSample = DateTime.UtcNow;

			MethodInvoker method = new MethodInvoker(() =>
			{
				lblException.Text = "";
			});

			if (lblException.InvokeRequired) lblException.Invoke(method); else method.Invoke();

			try
			{

				// Interval since the previous measurement, for example 250.00 ms when two arrive a
				// quarter second apart.
				string sampleRate = string.Format("{0:0.00} ms", (currentSample - _previousSample).TotalMilliseconds);

				MethodInvoker methodSampleRate = new MethodInvoker(() =>
				{
					lblTimeStamp.Text = sampleRate;
				});

				if (lblTimeStamp.InvokeRequired) lblTimeStamp.Invoke(methodSampleRate); else methodSampleRate.Invoke();

				_previousSample = currentSample;

				//Order messages int dravilia sample
				float[] values = message.Values;

				// Values whose message address lies beyond the array are skipped rather than
				// throwing.
				foreach (int messageAddress in _modbusLocations.Keys)
				{
					if (values.Length > messageAddress)
						_dt.Rows[_modbusLocations[messageAddress]][index + 1] = values[messageAddress];
				}

				//Save message
				ushort[] modbusRegistries = message.GetModbusRegistries(_scales);
				// The registers are written before being read back, so the Modbus column shows
				// this same measurement.
				ModbusServer.Instance.WriteModbusRegistries(modbusRegistries, _modbusLocations);

				// Element i of the snapshot fills row i; a snapshot longer than 104 rows throws
				// and lands in the catch below.
				ushort[] registers = ModbusServer.Instance.Registers;
				for (int i = 0; i < registers.Length; i++)
					_dt.Rows[i][index + 6] = registers[i];


				// Resets all ten sample columns, then paints the pair just written red so the
				// newest sample stands out.
				MethodInvoker m = new MethodInvoker(() =>
				{
					dataGridView1.SuspendLayout();

					for (int i = 1; i <= 10; i++)
					{
						dataGridView1.Columns[i].DefaultCellStyle.BackColor = Color.White;
						dataGridView1.Columns[i].DefaultCellStyle.ForeColor = Color.Black;
					}

					dataGridView1.Columns[index + 1].DefaultCellStyle.BackColor = Color.Firebrick;
					dataGridView1.Columns[index + 1].DefaultCellStyle.ForeColor = Color.White;
					dataGridView1.Columns[index + 6].DefaultCellStyle.BackColor = Color.Firebrick;
					dataGridView1.Columns[index + 6].DefaultCellStyle.ForeColor = Color.White;

					dataGridView1.ResumeLayout();
					dataGridView1.Invalidate();

				});

				if (dataGridView1.InvokeRequired)
				{
					dataGridView1.Invoke(m);
				}
				else
				{
					m.Invoke();
				}

				// After the fifth measurement index wraps from 4 to 0, so the sixth overwrites
				// columns 1 and 6.
				index++;

				if (index >= 5)
				{
					index = 0;
				}
			}
			catch (Exception ex)
			{
				// On failure index is not advanced, so the next measurement retries the same
				// columns.
				MethodInvoker m2 = new MethodInvoker(() =>
				{
					lblException.Text = ex.Message + " " + ex.StackTrace;
				});

				if (lblException.InvokeRequired)
				{
					lblException.Invoke(m2);
				}
				else
				{
					m2.Invoke();
				}
			}
		}
		#endregion
		#region UI Events
		private void btnStart_Click(object sender, EventArgs e)
		{
			if (_running)
				return;

			try
			{
				// Start only launches the server thread; map loading and listening happen there,
				// so their failures are logged rather than caught here.
				ModbusServer.Instance.Start();

				//Start DraviliaClient Process
				DraviliaClient.Instance.Start();

				_running = true;
				toolStripStatusLabel1.Text = "Started";
			}
			catch (Exception ex)
			{
				lblException.Text = ex.Message + " " + ex.StackTrace;
			}
		}

		private void Instance_DEBUG_OnMessageSent(object sender, EventArgs e)
		{
			MethodInvoker m = new MethodInvoker(() =>
			{

				lstMessages.SuspendLayout();
				// A message is shown only if its type is enabled; setting TopIndex scrolls to the
				// newest entry.
				if (_enabledEvents[((EventArgsDebug)e).EventType])
				{
					lstMessages.Items.Add(((EventArgsDebug)e).Message);
					lstMessages.TopIndex = lstMessages.Items.Count - 1;
				}

				lstMessages.ResumeLayout();

			});

			if (lstMessages.InvokeRequired) lstMessages.Invoke(m); else m.Invoke();

		}
		private void DebugForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (_running)
			{
				// Closing stops the server before the client, the reverse of the Stop button.
				ModbusServer.Instance.Stop();
				DraviliaClient.Instance.Stop();

				_running = false;
			}
		}

		private void txtFilter_TextChanged(object sender, EventArgs e)
		{
			// Matches names containing the typed text anywhere.
			dv.RowFilter = String.Format("Name LIKE '%{0}%'", EscapeLikeValue(txtFilter.Text));
		}

		/// <summary>
		/// Escapes a value so it can be placed inside a LIKE filter expression.
		/// </summary>
		private static string EscapeLikeValue(string value)
		{
			// Wildcard and bracket characters are wrapped in brackets and single quotes are
			// doubled, so "a%b'c" becomes "a[%]b''c".
			StringBuilder escaped = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				if (c == '[' || c == ']' || c == '*' || c == '%')
					escaped.Append('[').Append(c).Append(']');
				else if (c == '\'')
					escaped.Append("''");
				else
					escaped.Append(c);
			}
			return escaped.ToString();
		}

		private void btnStop_Click(object sender, EventArgs e)
		{
			if (!_running)
				return;

			try
			{
				lstMessages.Items.Add("Stopping System...");

				DraviliaClient.Instance.Stop();

				lstMessages.Items.Add("DraviliaClient Stopped...");

				ModbusServer.Instance.Stop();

				lstMessages.Items.Add("ModbusServer Stopped...");

				toolStripStatusLabel1.Text = "Stopped";

				_running = false;
				lstMessages.Items.Add("System Stopped");
			}
			catch (Exception ex)
			{
				lblException.Text = ex.Message + " " + ex.StackTrace;
			}
		}

		private void btnClearMsgs_Click(object sender, EventArgs e)
		{
			MethodInvoker m = new MethodInvoker(() =>
			{

				lstMessages.Items.Clear();

			});

			if (lstMessages.InvokeRequired) lstMessages.Invoke(m); else m.Invoke();
		}

		private void lstBoxMessagesToTrack_MouseUp(object sender, MouseEventArgs e)
		{
			SetMessageTracking();
		}

		/// <summary>
		/// Rebuilds every flag from the current checked items: all cleared, then checked ones set.
		/// The keys are copied to an array first because changing a dictionary value while
		/// enumerating its Keys throws.
		/// </summary>
		private void SetMessageTracking()
		{
			lock (_eventsSyncLock)
			{
				EventArgsDebugType[] keysArray = new EventArgsDebugType[_enabledEvents.Count];
				Array.Copy(_enabledEvents.Keys.ToArray(), keysArray, keysArray.Length);

				foreach (EventArgsDebugType key in keysArray)
				{
					_enabledEvents[key] = false;
				}

				foreach (var checkedItem in lstBoxMessagesToTrack.CheckedItems)
				{
					_enabledEvents[(EventArgsDebugType)checkedItem] = true;
				}

			}
		}
		#endregion
		/// <summary>
		/// Keyboard toggles of a check box refresh the flags the same way as mouse clicks.
		/// </summary>
		private void lstBoxMessagesToTrack_KeyUp(object sender, KeyEventArgs e)
		{
			SetMessageTracking();
		}
	}
}

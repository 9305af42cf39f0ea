/*
 * Receives measurement messages from a NetMQ subscriber socket and decodes each payload into the
 * item values of MessageStructure. It scales those values into 16-bit registers and writes them
 * through ModbusServer.Instance, at addresses read from DraviliaModbusMap.xml. The single instance
 * loads the scale and address maps in its constructor. Start then subscribes and launches a
 * receive thread and a counter thread, and Stop clears their flags, interrupts them and joins
 * them. The receive thread advances the external counter after each write, and the counter thread
 * pushes both counters to the server about once a second.
 */
using System;
using System.Threading;
using System.IO;

using CommonUtilities.Misc;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Xml.XPath;
using NetMQ.Sockets;
using NetMQ;
using System.Configuration;

namespace VelleTix.Dravilia.Modbus
{
    /// <summary>
    /// Category carried by EventArgsDebug; this class raises only Undefined, DraviliaConnect and
    /// DraviliaMessage.
    /// </summary>
    public enum EventArgsDebugType
    {
        Undefined = 0,
        DraviliaConnect = 1,
        DraviliaMessage = 2,
        MessageToDravilia_PathChange = 3,
        MessageToDravilia_HeatStatusChange = 4,
        MessageToDravilia_MaxMessurementTime = 5,
        MessageToDravilia_Permissive_StopReading = 6,
        MessageToDravilia_Permissive_ReadBothPaths = 7,
        MessageToDravilia_Permissive_ReadMainPath = 8
    }

    public delegate void MeasurementReceivedEventHandler(object sender, MessageStructure message);

    public class DraviliaClient
    {
        /// <summary>
        /// Built on the first read of Instance and never replaced, so Start and Stop always act on
        /// the same object.
        /// </summary>
        private static DraviliaClient _instance;

        private Thread _counterThread;
        private Thread _netMQThread;
        /// <summary>
        /// Keyed by zero-based item index; each value is the raw div attribute string, either a
        /// number to divide by or "log10".
        /// </summary>
        private Dictionary<int, object> _scales;
        /// <summary>
        /// Zero-based item index to zero-based Modbus register address, both taken from the map
        /// file's one-based attributes.
        /// </summary>
        private Dictionary<int, int> _modbusLocations;


        /// <summary>
        /// Singleton instance of the Dravilia Client.
        /// </summary>
        public static DraviliaClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DraviliaClient();
                }
                return _instance;
            }
        }

        #region "NetMQ"

        /// <summary>
        /// Read only by the receive thread; Start and Stop subscribe and unsubscribe it with an
        /// empty prefix, which means every topic.
        /// </summary>
        private NetMQ.Sockets.SubscriberSocket _subscriberSocket;

        #endregion


        #region Events
        /// <summary>
        /// Event fired when a new measurement has been received and written to the modbus registries.
        /// </summary>
        public event MeasurementReceivedEventHandler OnMeassurmentProcessed;


        /// <summary>
        /// Event to be fired when debubbing and a message must be sent to the form letting it now the message that has been sent.
        /// </summary>
        public event EventHandler DEBUG_OnMessageSent;
        #endregion
        #region Properties

        public int LastPathNumber { get { return _lastPathNumber; } set { _lastPathNumber = value; } }

        #endregion

        /// <summary>
        /// Stop clears this before interrupting the thread, so the loop ends after its interrupted
        /// sleep.
        /// </summary>
        private bool _countersRunning = false;

        private bool _netMQRunning = false;

        private int _lastPathNumber = 1;

        /// <summary>
        /// Written values run from 1 to 998 and then 0.
        /// </summary>
        private ushort _internalCounter = 0;

        /// <summary>
        /// Advanced on the receive thread after each written measurement and published by the
        /// counter thread; it wraps like the internal counter.
        /// </summary>
        private ushort _externalCounter = 0;

        private bool _usingNetMQ = true;

        /// <summary>
        /// Default private constructor of the DraviliaClient class.
        /// </summary>
        private DraviliaClient()
        {

            _subscriberSocket = new SubscriberSocket(ConfigurationManager.AppSettings["DraviliaZMQEndPoint"]);

            this._scales = new Dictionary<int, object>();
            this._modbusLocations = new Dictionary<int, int>();


            // A failed map load is only logged, so the instance still exists, and later register
            // writes use whatever entries were added before the failure.
            try
            {
                DefineScales();
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} : {1}", ex.Message, ex.StackTrace);
                Diagnostics.WriteEventToWindowsLog("Exception defining the Scales: " + ex.StackTrace, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Loop to wait for messages from the NetMQ chanel.
        /// This loop should be run in a thread as it will block the current thread.
        /// </summary>
        private void RunNetMQThread()
        {
            _bossComm_DEBUG_OnMessageSent(this, new EventArgsDebug() { EventType = EventArgsDebugType.DraviliaConnect
                                                                      ,Message = "Running Net MQ Sequence"});

            while (_netMQRunning)
            {
                try
                {
                    NetMQMessage msg = new NetMQMessage(4);

                    // Waits up to 300 milliseconds for a message of up to 4 frames, so the thread is not blocked indefinitely
                    _subscriberSocket.TryReceiveMultipartMessage(TimeSpan.FromMilliseconds(300), ref msg, 4);

                    if (msg != null)
                    {
                        // Only the third frame, index 2, carries the measurement payload; messages
                        // with fewer than three frames are ignored.
                        if (msg.FrameCount >= 3)
                        {
                            if (!_usingNetMQ)
                            {
                                _bossComm_DEBUG_OnMessageSent(this, new EventArgsDebug()
                                {
                                    Message = "Meassurement Message Received through NetMQ Socket, since it is disabled, the message will be discarded.",
                                    EventType = EventArgsDebugType.DraviliaMessage
                                });
                            }
                            else
                            {
                                HandleNetMQMessage(msg[2].Buffer);
                            }
                        }
                    }
                }
                catch (ThreadInterruptedException)
                { }
                catch (Exception e)
                {
                    // Any other failure, including a payload too short for the leading Int32, is
                    // reported and logged, and the next receive waits for the pause below.
                    _bossComm_DEBUG_OnMessageSent(this, new EventArgsDebug()
                    {
                        Message = "Error receiving message through NetMQ Socket: Exception " + e.Message,
                        EventType = EventArgsDebugType.DraviliaMessage
                    });
                    Console.WriteLine("{0} : {1}", e.Message, e.StackTrace);
                    Diagnostics.WriteEventToWindowsLog("Unhandled Exception on netmq message at DraviliaClient.RunNetMQThread(): " + e.StackTrace, EventLogEntryType.Error);
                    // The pause keeps a failing socket from flooding the event log; Stop's interrupt
                    // ends it, and the loop then sees the running flag cleared.
                    try { Thread.Sleep(3 * 1000); } // sleeps 3 seconds (not milliseconds as 3000 may imply) waiting the socket is recovered.
                    catch (ThreadInterruptedException) { }
                }
            }
        }

        /// <summary>
        /// Decodes one payload of little-endian 4-byte words: the path comes first as an Int32,
        /// then one word per following item in Items order.
        /// </summary>
        protected void HandleNetMQMessage(Byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            // A null or empty payload returns before any debug output or register write.
            if (data != null)
            {
                if (data.Length == 0)
                {
                    return;
                }

                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(String.Format("[{0}]", data[i]));
                }

                _bossComm_DEBUG_OnMessageSent(this, new EventArgsDebug()
                {
                    Message = String.Format("Meassurement Message Received, Number of Bytes: {0}, Data: {1}", data.Length, sb.ToString()),
                    EventType = EventArgsDebugType.DraviliaMessage
                });
            }
            else
            {
                return;
            }

            int path = 1;
            List<float> values = new List<float>();
            using (MemoryStream mStream = new MemoryStream(data))
            {
                // Counts whole words only, so trailing bytes are never read; for example, 10 bytes
                // give 2 words, the path and item 1.
                int length = ((int)mStream.Length) / sizeof(Single);
                using (BinaryReader bin = new BinaryReader(mStream))
                {
                    Debug.WriteLine("-------------");
                    Debug.Write(String.Format("{0}", MessageStructure.Items.PathNumber));
                    path = bin.ReadInt32(); // Path
                    Debug.Write(String.Format(" : {0}", path));
                    values.Add(path);

                    // Item i + 1 is read only while the payload holds more than i + 1 words. With
                    // 12 bytes, items 1 and 2 are read and every later item is reported missing,
                    // one debug event each.
                    for (int i = 0; i < (MessageStructure.NumberOfItems - 1); i++)
                    {
                        if (length > i + 1)
                        {
                            Debug.WriteLine("");
                            Debug.Write(String.Format("{0}", (MessageStructure.Items)(i + 1)));
                            // Loop index 62 is item 63, Dravilia_PathNumberLoopback, which arrives as
                            // an integer and is stored as a float.
                            if (i == 62) // index included in the message is an int32
                            {
                                values.Add(bin.ReadInt32());
                            }
                            else
                            {
                                values.Add(bin.ReadSingle());
                            }
                            Debug.Write(String.Format(" : {0}", values[values.Count - 1]));
                        }
                        else
                        {
                            Debug.WriteLine("");
                            Debug.Write(String.Format("{0} WAS NOT PRESENT IN THE MESSAGE", (MessageStructure.Items)(i + 1)));
                            _bossComm_DEBUG_OnMessageSent(this, new EventArgsDebug()
                            {
                                Message = String.Format("{0} WAS NOT PRESENT IN THE MESSAGE", (MessageStructure.Items)(i + 1)),
                                EventType = EventArgsDebugType.Undefined
                            });
                        }
                    }
                    Debug.WriteLine("");
                    Debug.WriteLine("-------------");
                }
            }

            // values holds at most NumberOfItems entries, the path plus one per item, so SetValues
            // accepts it and fills any missing items with zero.
            MessageStructure message = new MessageStructure();
            if (message.SetValues(values.ToArray()))
            {
                BossComm_OnMeasurementReceived(this, message);
            }
        }

        /// <summary>
        /// Raises the event only when it has subscribers; callers pass EventArgsDebug even though
        /// the parameter is typed EventArgs.
        /// </summary>
        private void _bossComm_DEBUG_OnMessageSent(object sender, EventArgs e)
        {
            if (this.DEBUG_OnMessageSent != null)
            {
                DEBUG_OnMessageSent(sender, e);
            }
        }

        /// <summary>
        /// Both addresses are one-based in the file and stored zero-based, so MessageAddress 1
        /// becomes item 0, and a field with MessageAddress 0 or less is skipped. A repeated
        /// MessageAddress makes Dictionary.Add throw, and a missing or non-numeric address makes
        /// Convert.ToInt32 throw; either one ends the load in the constructor's catch.
        /// </summary>
        private void DefineScales()
        {
            string xml = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/DraviliaModbusMap.xml");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XPathNavigator nav = doc.CreateNavigator();
            nav = nav.SelectSingleNode("/DraviliaModbusMap");

            XPathNodeIterator nodeItM = nav.Select("//field");

            while (nodeItM.MoveNext())
            {
                string scale = nodeItM.Current.GetAttribute("div", string.Empty);
                int messageAdd = Convert.ToInt32(nodeItM.Current.GetAttribute("MessageAddress", string.Empty)) - 1;
                int modbusAdd = Convert.ToInt32(nodeItM.Current.GetAttribute("ModbusAddress", string.Empty)) - 1;

                if (messageAdd >= 0)
                {
                    _scales.Add(messageAdd, scale);
                    _modbusLocations.Add(messageAdd, modbusAdd);
                }
            }
        }

        /// <summary>
        /// Starts the counter and NetMQ receiving threads.
        /// </summary>
        public void Start()
        {
            // Threads are built only when the fields are null, which holds after construction or
            // Stop. A second Start without Stop would call Thread.Start on a thread that is
            // already running.
            if (_counterThread == null)
            {
                _counterThread = new Thread(this.RunCounters);
                _counterThread.Name = "CounterThread";
                this._countersRunning = true;
            }
            if (_netMQThread == null)
            {
                _netMQThread = new Thread(this.RunNetMQThread);
                _netMQThread.Name = "Dravilia.NetMQ.MainThread";
            }

            // The running flag is set before the thread starts so its loop does not exit at once.
            _subscriberSocket.Subscribe("");
            this._netMQRunning = true;
            this._netMQThread.Start();
            this._counterThread.Start();
        }

        /// <summary>
        /// Stops the counter and NetMQ receiving threads.
        /// </summary>
        public void Stop()
        {
            // The flags are cleared before the interrupts so each woken loop sees them and exits,
            // and each Join waits at most 2 seconds. Stop needs a prior Start, because both thread
            // fields are used without a null check.
            this._countersRunning = false;
            this._netMQRunning = false;
            this._netMQThread.Interrupt();
            _netMQThread.Join(2000);
            _netMQThread = null;

            _subscriberSocket.Unsubscribe("");

            this._counterThread.Interrupt();
            _counterThread.Join(2000);
            _counterThread = null;
        }

        /// <summary>
        /// thread to generate counters in the modbus server every second
        /// </summary>
        public void RunCounters()
        {
            while (_countersRunning)
            {
                try
                {
                    ++this._internalCounter;
                    // 998 steps to 999, which resets to 0, so 999 is never written.
                    if (this._internalCounter >= 999)
                    {
                        this._internalCounter = 0;
                    }

                    // Each write is retried every 5 ms until ModbusServer reports success, so a
                    // server that keeps refusing holds the loop here.
                    while (!ModbusServer.Instance.SetInternalCounter(this._internalCounter))
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                    while (!ModbusServer.Instance.SetExternalCounter(this._externalCounter))
                    {
                        System.Threading.Thread.Sleep(5);
                    }
                    // An interrupt from Stop lands in this sleep or in a retry sleep; the catch
                    // swallows it and the loop condition then ends the thread.
                    System.Threading.Thread.Sleep(1000);
                }
                catch (ThreadInterruptedException) { }

            }
        }

        #region Events Fired
        private void BossComm_OnMeasurementReceived(object sender, MessageStructure message)
        {
            // A scale is looked up for every item index, so the map must cover items 0 to
            // NumberOfItems - 1. A numeric div divides: 1500 with div 10 gives 150. "log10" gives
            // 10 × (13 + log10 v): 100 gives 150. Results are rounded half away from zero, clamped
            // to the Int16 range and stored as two's complement, so -1 becomes 65535.
            ushort[] regs = message.GetModbusRegistries(_scales);
            ModbusServer.Instance.WriteModbusRegistries(regs, _modbusLocations);

            // Counted only after the write, so a change in the published counter follows the
            // register write.
            ++this._externalCounter;
            if (this._externalCounter >= 999)
            {
                this._externalCounter = 0;
            }

            // Fire new meassurement received event.
            if (this.OnMeassurmentProcessed != null)
            {
                OnMeassurmentProcessed(this, message);
            }
        }
        #endregion
    } // End class
} // End namespace

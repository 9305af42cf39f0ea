/*
 * Connects a BOSS communicator link to a Modbus server through one shared instance. Measurements
 * from the communicator are scaled using a field map read from an XML file at construction,
 * written into Modbus registers, and counted. A second thread increments an internal counter about
 * once a second. Outgoing notifications become protocol messages. The last value of each kind that
 * was sent successfully is kept, so repeated values are dropped and the stored values are replayed
 * after each successful connection. Start runs both threads and Stop ends them.
 */
using System;
using Dravilia.Network;
using System.Threading;
using CommonUtilities.Misc;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.IO;
namespace Synolio.Dravilia.Modbus
{
    public class DraviliaClient
    {
        private static DraviliaClient _instance;

        /// <summary>
        /// Owns the connection. Its Start runs on _bossCommThread, and its events drive measurement
        /// handling and the replay of notifications.
        /// </summary>
        private BOSSCommunicator _bossComm;
        private Thread _bossCommThread;
        private Thread _counterThread;
        /// <summary>
        /// Loop condition for RunCounters. Start sets it true when it creates the counter thread,
        /// and Stop sets it false before interrupting that thread.
        /// </summary>
        private bool _countersRunning;
        /// <summary>
        /// Keyed by 0-based message address. Holds the div attribute text from the map and is
        /// passed as the scale table to GetModbusRegistries.
        /// </summary>
        private Dictionary<int, object> _scales;
        /// <summary>
        /// Uses the same 0-based message address keys as _scales and gives the 0-based Modbus
        /// register for each field. Each key is added to both maps together.
        /// </summary>
        private Dictionary<int, int> _modbusLocations;

        /// <summary>
        /// Both counters wrap from 998 back to 0, so they stay within 0..998.
        /// </summary>
        private ushort _internalCounter;
        private ushort _externalCounter;

        // This dictionary is used to keep track of the notifications already sent and only sending the new values out to dravilia.
        private Dictionary<SYNOLIO_DraviliaNotification, ushort> _lastSuccessfulValues = new Dictionary<SYNOLIO_DraviliaNotification, ushort>();

        /// <summary>
        /// Path number sent in the first four bytes of each MaxMeasurementTime payload. Changing it
        /// sends nothing until the next such notification or reconnection.
        /// </summary>
        private int _lastPathNumber = 1;


        /// <summary>
        /// Created on first read and reused afterwards.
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

        public int LastPathNumber
        {
            get { return _lastPathNumber; }
            set { _lastPathNumber = value; }
        }

        /// <summary>
        /// Raised after each measurement has been written to Modbus and the external counter
        /// advanced.
        /// </summary>
        public event MeasurementReceivedEventHandler OnMeassurmentProcessed;
        public event EventHandler DEBUG_OnMessageSent;

        private DraviliaClient()
        {
            IDs userInterfaceId = IDs.SYNOLIO_DRAVILIA_MODBUS;

            // Unknown or missing settings fall back to SYNOLIO_DRAVILIA_MODBUS, the same as the
            // explicit "SYNOLIODraviliaModbus" value.
            switch (System.Configuration.ConfigurationManager.AppSettings.Get("CommUserInterfaceId"))
            {
                case "SYNOLIODraviliaModbus": userInterfaceId = IDs.SYNOLIO_DRAVILIA_MODBUS; break;
                case "1": userInterfaceId = IDs.PORTATOR_102; break;
                case "2": userInterfaceId = IDs.PORTATOR_102_SCALES; break;
                case "3": userInterfaceId = IDs.PORTATOR_102_REVOLVER; break;
                case "4": userInterfaceId = IDs.PORTATOR_102_SCALES_REVOLVER; break;
                case "5": userInterfaceId = IDs.PORTATOR_102_TURNTABLE; break;
                case "6": userInterfaceId = IDs.PORTATOR_102_SCALES_TURNTABLE; break;
                case "7": userInterfaceId = IDs.PORTATOR_102_PURGE; break;
                case "8": userInterfaceId = IDs.PORTATOR_102_PURGE_TURNTABLE; break;
                default: userInterfaceId = IDs.SYNOLIO_DRAVILIA_MODBUS; break;
            }

            // Handlers are attached here, before Start can run the communicator on its thread.
            _bossComm = new BOSSCommunicator(userInterfaceId);
            _bossComm.OnMeasurementReceived += new MeasurementReceivedEventHandler(BossComm_OnMeasurementReceived);
            _bossComm.OnSuccessfulConnection += new EventHandler(BossComm_OnSuccessfulConnection);

            // Background thread, so it does not keep the process alive. Start reuses this thread
            // and only builds a new one after Stop has cleared it.
            _bossCommThread = new Thread(_bossComm.Start)
            {
                Name = "BOSSCommunicator",
                IsBackground = true
            };

            _bossComm.DEBUG_OnMessageSent += new EventHandler(_bossComm_DEBUG_OnMessageSent);

            _scales = new Dictionary<int, object>();
            _modbusLocations = new Dictionary<int, int>();

            // Any of these throw: a missing or unreadable map file, a wrong root element, an empty
            // or non-numeric address, or a repeated MessageAddress. The error is logged and the
            // client is still created, keeping whatever fields were added before the failure.
            try
            {
                DefineScales();
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(string.Format("{0} : {1}", ex.Message, ex.StackTrace));
                Diagnostics.WriteEventToWindowsLog("Exception defining the Scales: " + ex.StackTrace, EventLogEntryType.Error);
            }
        }
        
        /// <summary>
        /// Forwards the communicator's debug event to this client's subscribers, passing on the
        /// original sender.
        /// </summary>
        private void _bossComm_DEBUG_OnMessageSent(object sender, EventArgs e)
        {
            if (DEBUG_OnMessageSent != null)
            {
                DEBUG_OnMessageSent.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Reads DraviliaModbusMap.xml next to the executable; every field element anywhere in the
        /// document is taken, not only direct children of the root.
        /// </summary>
        private void DefineScales()
        {
            string xmlString = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/DraviliaModbusMap.xml");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlString);
            // If the root element is not DraviliaModbusMap, SelectSingleNode returns null and the
            // Select call throws; the constructor's catch logs it.
            XPathNodeIterator iterator = doc.CreateNavigator().SelectSingleNode("/DraviliaModbusMap").Select("//field");

            while (iterator.MoveNext())
            {
                string scale = iterator.Current.GetAttribute("div", string.Empty);
                // Addresses in the file are 1-based. For example, MessageAddress="1" with
                // ModbusAddress="10" is stored as key 0 mapped to register 9.
                int messageAddress = Convert.ToInt32(iterator.Current.GetAttribute("MessageAddress", string.Empty)) - 1;
                int modbusAddress = Convert.ToInt32(iterator.Current.GetAttribute("ModbusAddress", string.Empty)) - 1;

                // A MessageAddress of 0 or below becomes negative and the field is skipped.
                // ModbusAddress is not range-checked.
                if (messageAddress >= 0)
                {
                    _scales.Add(messageAddress, scale);
                    _modbusLocations.Add(messageAddress, modbusAddress);
                }
            }
        }

        /// <summary>
        /// Builds any thread that Stop cleared, then starts both. The counter flag is set only when
        /// a new counter thread is made, which is the case after construction and after Stop.
        /// </summary>
        public void Start()
        {
            if (_bossCommThread == null)
            {
                _bossCommThread = new Thread(_bossComm.Start)
                {
                    Name = "BOSSCommunicator",
                    IsBackground = true
                };
            }

            if (_counterThread == null)
            {
                // Not a background thread, so it keeps the process running until Stop ends its
                // loop.
                _counterThread = new Thread(RunCounters)
                {
                    Name = "CounterThread"
                };
                _countersRunning = true;
            }

            _bossCommThread.Start();
            _counterThread.Start();
        }

        /// <summary>
        /// Clearing the flag before Interrupt lets RunCounters leave its loop once the interrupt
        /// breaks its sleep. Each Join waits at most two seconds. The thread fields are cleared
        /// even if a thread is still running, so Start makes fresh ones.
        /// </summary>
        public void Stop()
        {
            _countersRunning = false;

            _bossCommThread.Interrupt();
            _bossCommThread.Join(2000);
            _bossCommThread = null;
            _counterThread.Interrupt();
            _counterThread.Join(2000);
            _counterThread = null;
        }

        /// <summary>
        /// Increments the internal counter, writes it to the Modbus server, then waits a second.
        /// For example, 997 becomes 998, and 998 becomes 999 and is reset to 0, so 999 is never
        /// written. The write is retried every 5 ms until SetInternalCounter returns true. An
        /// interrupt from Stop is swallowed and the loop condition is checked again.
        /// </summary>
        public void RunCounters()
        {
            while (_countersRunning)
            {
                try
                {
                    _internalCounter++;
                    if (_internalCounter >= 999)
                        _internalCounter = 0;

                    while (!ModbusServer.Instance.SetInternalCounter(_internalCounter))
                    {
                        Thread.Sleep(5); // Retry.
                    }

                    Thread.Sleep(1000);
                }
                catch (ThreadInterruptedException)
                {

                }
            }

        }

        /// <summary>
        /// Acts only when a value is stored for the notification and differs from the given one.
        /// Only HeatStatusChange builds a message, and that message carries the stored value, not
        /// the given one. The store is not updated.
        /// </summary>
        public void ResendDraviliaNotification(SYNOLIO_DraviliaNotification notification, ushort value)
        {
            if (_lastSuccessfulValues.ContainsKey(notification) && _lastSuccessfulValues[notification] != value)
            {
                Message message = null;

                if (notification == SYNOLIO_DraviliaNotification.HeatStatusChange)
                {
                    message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.NOTIFY, (byte)CommandFields.Events.HeatStatusUpdate,
                                          BitConverter.GetBytes(Convert.ToInt32(_lastSuccessfulValues[SYNOLIO_DraviliaNotification.HeatStatusChange])));
                }

                if (message != null)
                    _bossComm.SendMessage(message);
            }
        }

        /// <summary>
        /// Skips a value equal to the last one sent successfully. Otherwise it builds the message,
        /// sends a debug event describing it, then sends the message. The value is stored only when
        /// SendMessage returns true, so after a failed send the next call with the same value tries
        /// again.
        /// </summary>
        public void SendDraviliaNotification(SYNOLIO_DraviliaNotification notification, ushort value)
        {
            if (_lastSuccessfulValues.ContainsKey(notification) && _lastSuccessfulValues[notification] == value)
                return; // already set, nothing to do.

            Message message = null;
            EventArgsDebug debugEvent = null;

            try
            {
                byte[] responseBody = null;

                switch (notification)
                {
                    case SYNOLIO_DraviliaNotification.RequestPathChange:
                        {
                            // 50-byte body with the path number in byte 0 and zeros after it.
                            // Convert.ToByte throws OverflowException for values above 255, which
                            // leaves both message and debugEvent null, so nothing is sent or
                            // stored.
                            responseBody = new byte[50];
                            responseBody[0] = Convert.ToByte(value);
                            for (int i = 1; i < responseBody.Length; i++)
                            {
                                responseBody[i] = 0;
                            }

                            message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.SET_ATTR, (byte)CommandFields.GetSet.PathSequence, responseBody);
                            debugEvent = new EventArgsDebug();
                            debugEvent.EventType = EventArgsDebugType.MessageToDravilia_PathChange;
                            debugEvent.Message = string.Format("Sending Message to Dravilia for changing path to {0}", value);
                        }
                        break;

                    case SYNOLIO_DraviliaNotification.HeatStatusChange:
                        // The value is widened to a 4-byte int in BitConverter's byte order.
                        message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.NOTIFY, (byte)CommandFields.Events.HeatStatusUpdate,
                                              BitConverter.GetBytes(Convert.ToInt32(value)));
                        debugEvent = new EventArgsDebug();
                        debugEvent.EventType = EventArgsDebugType.MessageToDravilia_HeatStatusChange;
                        debugEvent.Message = string.Format("Sending Message to Dravilia to indicate the HeatStatusChange {0}", value);
                        break;

                    case SYNOLIO_DraviliaNotification.MaxMeasurementTime:
                        {
                            // The value is in milliseconds and is sent as seconds: 2500 becomes
                            // 2.5.
                            double time = Convert.ToDouble(value) / 1000.0;

                            // Bytes 0 to 3 hold _lastPathNumber as an int, and bytes 4 to 11 hold
                            // the seconds as a double.
                            byte[] timeAndPath = new byte[12];
                            BitConverter.GetBytes(_lastPathNumber).CopyTo(timeAndPath, 0);
                            BitConverter.GetBytes(time).CopyTo(timeAndPath, 4);

                            message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.SET_ATTR, (byte)CommandFields.GetSet.MaxPathTime, timeAndPath);
                            debugEvent = new EventArgsDebug();
                            debugEvent.EventType = EventArgsDebugType.MessageToDravilia_MaxMessurementTime;
                            debugEvent.Message = string.Format("Sending Message to Dravilia for changing the MaxMeasurementTime to {0}", value);
                        }
                        break;

                    case SYNOLIO_DraviliaNotification.PermisiveInstructionToRack:
                        // 100 sends an all-zero body, 200 sets byte 0 to 1, and 300 also sets byte
                        // 1 to 2. Each later check overwrites the debug type and text set before
                        // it.
                        switch (value)
                        {
                            case 100: // stop reading
                            case 200: // start reading from main path
                            case 300: // read from both paths
                                {
                                    responseBody = new byte[50];

                                    debugEvent = new EventArgsDebug();
                                    debugEvent.EventType = EventArgsDebugType.MessageToDravilia_Permissive_StopReading;
                                    debugEvent.Message = string.Format("Sending Message to Dravilia to Stop Reading. Value: {0}", value);

                                    for (int i = 0; i < responseBody.Length; i++)
                                    {
                                        responseBody[i] = 0;
                                    }

                                    if (value >= 200)
                                    {
                                        responseBody[0] = 1;
                                        debugEvent.EventType = EventArgsDebugType.MessageToDravilia_Permissive_ReadMainPath;
                                        debugEvent.Message = string.Format("Sending Message to Dravilia to Start Reading from main. Value: {0}", value);
                                    }

                                    if (value >= 300)
                                    {
                                        responseBody[1] = 2;
                                        debugEvent.EventType = EventArgsDebugType.MessageToDravilia_Permissive_ReadBothPaths;
                                        debugEvent.Message = string.Format("Sending Message to Dravilia to Start Reading from both. Value: {0}", value);
                                    }

                                    message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.SET_ATTR, (byte)CommandFields.GetSet.PathSequence, responseBody);
                                }
                                break;

                            // Any other value produces only a debug event. No message is sent and
                            // the value is not stored, so a repeat of the same value is handled
                            // again on every call.
                            default:
                                {
                                    debugEvent = new EventArgsDebug();
                                    debugEvent.EventType = EventArgsDebugType.MessageToDravilia_Permissive_StopReading;
                                    debugEvent.Message = string.Format("INVALID VALUE RECEIVED FOR INSTRUCTION TO RACK, NO MESSAGE SENT TO DRAVILIA, VALUE RECEIVED: {0}", value);
                                    message = null;
                                }
                                break;
                        }
                        break;
                }
            }
            catch (OverflowException ex)
            {
                // Only the ToByte conversion in the path-change case can overflow here, since the
                // other conversions widen a ushort.
                Diagnostics.WriteEventToWindowsLog(string.Format("Overflow exception. Invalid data received for notification {0} with value of: {1}. Exception; {2}", notification, value, ex.StackTrace), EventLogEntryType.Error);
            }

            // Sent before the message, including for rejected rack values that have no message.
            if (debugEvent != null)
            {
                _bossComm.SendDebugEvent(debugEvent);
            }

            if (message != null && _bossComm.SendMessage(message))
            {
                if (_lastSuccessfulValues.ContainsKey(notification))
                {
                    _lastSuccessfulValues[notification] = value;
                }
                else
                {
                    _lastSuccessfulValues.Add(notification, value);
                }
            }
        }

        /// <summary>
        /// Turns the measurement into register values using the scale map and writes them at the
        /// mapped Modbus locations. It then advances the external counter with the same 0..998 wrap
        /// as the internal one and notifies subscribers.
        /// </summary>
        private void BossComm_OnMeasurementReceived(object sender, MessageStructure message)
        {
            ushort[] registries = message.GetModbusRegistries(_scales);

            ModbusServer.Instance.WriteModbusRegistries(registries, _modbusLocations);

            _externalCounter++;
            if (_externalCounter >= 999)
                _externalCounter = 0;
            ModbusServer.Instance.SetExternalCounter(_externalCounter);

            if (OnMeassurmentProcessed != null)
                OnMeassurmentProcessed(this, message);
        }

        /// <summary>
        /// Rebuilds each stored notification from its stored value with the same payload layouts as
        /// SendDraviliaNotification. Each is sent without a debug event and without using the send
        /// result.
        /// </summary>
        private void BossComm_OnSuccessfulConnection(object sender, EventArgs e)
        {
            // Resend all the notifications available in the dictionary if we had a successful connection.
            // The keys are copied, as a Modbus write may store a value meanwhile.
            foreach (SYNOLIO_DraviliaNotification notification in new List<SYNOLIO_DraviliaNotification>(_lastSuccessfulValues.Keys))
            {
                Message message = null;
                byte[] responseBody;

                switch (notification)
                {
                    case SYNOLIO_DraviliaNotification.RequestPathChange:
                        {
                            responseBody = new byte[50];
                            // A stored path value has already passed through Convert.ToByte before
                            // its send, so it fits in a byte.
                            responseBody[0] = Convert.ToByte(_lastSuccessfulValues[notification]);
                            for (int i = 1; i < responseBody.Length; i++)
                            {
                                responseBody[i] = 0;
                            }

                            message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.SET_ATTR, (byte)CommandFields.GetSet.PathSequence, responseBody);
                        }
                        break;

                    case SYNOLIO_DraviliaNotification.HeatStatusChange:

                        message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.NOTIFY, (byte)CommandFields.Events.HeatStatusUpdate, BitConverter.GetBytes(Convert.ToInt32(_lastSuccessfulValues[notification])));
                        break;

                    case SYNOLIO_DraviliaNotification.MaxMeasurementTime:
                        {
                            double time = Convert.ToDouble(_lastSuccessfulValues[notification]) / 1000.0;

                            byte[] timeAndPath = new byte[12];
                            // Uses the current _lastPathNumber, which may differ from the one in
                            // the original send.
                            BitConverter.GetBytes(_lastPathNumber).CopyTo(timeAndPath, 0);
                            BitConverter.GetBytes(time).CopyTo(timeAndPath, 4);

                            message = new Message(Replies.OK,
                                                          IDs.SYNOLIO_DRAVILIA_MODBUS,
                                                          CommandTypes.SET_ATTR,
                                                          (byte)CommandFields.GetSet.MaxPathTime,
                                                          timeAndPath);
                        }
                        break;

                    case SYNOLIO_DraviliaNotification.PermisiveInstructionToRack:

                        // Only 100, 200 and 300 can be stored, since other values build no
                        // message; this check repeats that rule for the replay.
                        if (_lastSuccessfulValues[notification] != 100 && _lastSuccessfulValues[notification] != 200 && _lastSuccessfulValues[notification] != 300)
                        {
                            message = null;
                            break;
                        }

                        responseBody = new byte[50];

                        for (int i = 0; i < responseBody.Length; i++)
                        {
                            responseBody[i] = 0;
                        }

                        if (_lastSuccessfulValues[notification] >= 200)
                        {
                            responseBody[0] = 1;
                        }

                        if (_lastSuccessfulValues[notification] >= 300)
                        {
                            responseBody[1] = 2;
                        }

                        message = new Message(Replies.OK, IDs.SYNOLIO_DRAVILIA_MODBUS, CommandTypes.SET_ATTR, (byte)CommandFields.GetSet.PathSequence, responseBody);

                        break;
                }

                if (message != null)
                    _bossComm.SendMessage(message);
            }
        }
    }
}

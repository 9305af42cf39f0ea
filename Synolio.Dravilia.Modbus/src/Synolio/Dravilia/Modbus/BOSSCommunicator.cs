/*
 * Keeps a TCP link to the BOSS CommLayer, whose address and port come from app settings, and turns
 * incoming measurement messages into MessageStructure values for the Modbus side. Start runs
 * Connect, which retries until the socket opens, hands the client to the base class through Init,
 * asks BOSS to continue measuring and raises OnSuccessfulConnection, and then calls DoChat.
 * Messages given to HandleMessage are acknowledged and decoded into a path number and floats. The
 * heat status is then sent back through DraviliaClient, the path number is recorded and
 * OnMeasurementReceived is raised. Failures go to the Windows event log and are usually echoed
 * through DEBUG_OnMessageSent for the debug view.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;

using CommonUtilities.Misc;

using Dravilia.Network;

// ReSharper disable once CheckNamespace

namespace Synolio.Dravilia.Modbus
{
    public sealed class BOSSCommunicator : Communicator
    {
        /// <summary>
        /// Raised with the decoded MessageStructure after a measurement message has been parsed and
        /// its heat status forwarded.
        /// </summary>
        public event MeasurementReceivedEventHandler OnMeasurementReceived;
        public event EventHandler OnSuccessfulConnection;
        /// <summary>
        /// Carries diagnostic text about connection steps, received data and errors; SendDebugEvent
        /// lets other classes raise it too.
        /// </summary>
        public event EventHandler DEBUG_OnMessageSent;


        public BOSSCommunicator(IDs id) : base(id)
        {
        }

        /// <summary>
        /// Any exception from connecting or from DoChat ends here: it is logged with only its stack
        /// trace, and Start returns without retrying.
        /// </summary>
        public void Start()
        {
            try
            {
                this.Connect();
                this.DoChat();
            }
            catch (Exception ex)
            {
                Diagnostics.WriteEventToWindowsLog("Exception Starting BOSS TCP Connection: " + ex.StackTrace, EventLogEntryType.Error);
                DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = ex.StackTrace, EventType = EventArgsDebugType.DraviliaConnect });
            }
        }

        /// <summary>
        /// Blocks until the socket opens. Each SocketException is logged and followed by a 3000 ms
        /// pause before the next attempt, with no limit on attempts. Connected is cleared first, so
        /// SendMessage refuses to send while the link is being rebuilt.
        /// </summary>
        protected override void Connect()
        {
            Connected = false;

            var client = new System.Net.Sockets.TcpClient();
            Console.WriteLine("Connecting to BOSS CommLayer.");

            DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = "Connection to BOSS CommLayer", EventType = EventArgsDebugType.DraviliaConnect });
            while (!Connected)
            {
                try
                {
                    // Settings are read again on each attempt, and a malformed CommLayerAddress
                    // throws a non-socket exception that leaves the loop and reaches the catch in
                    // Start.
                    client.Connect(System.Net.IPAddress.Parse(ConfigurationManager.AppSettings.Get("CommLayerAddress")),
                        Convert.ToInt32(ConfigurationManager.AppSettings.Get("CommLayerPort")));
                    Connected = true;

                    DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = "Connected to BOSS CommLayer", EventType = EventArgsDebugType.DraviliaConnect });
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    Console.WriteLine("BOSS Conneciton failed, retrying.");
                    Diagnostics.WriteEventToWindowsLog("Unable to connect to Boss CommLayer: " + ex.StackTrace, EventLogEntryType.Error);

                    DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = "BOSS Conneciton failed, retrying.", EventType = EventArgsDebugType.DraviliaConnect });
                    System.Threading.Thread.Sleep(3000);
                }
            }
            Console.WriteLine("Connected, awaiting measurements.");

            Init(client);

            // Asks BOSS to continue measuring on the new link; the data is null because the
            // request has no payload.
            Messenger.SendMessage(new Message(Replies.ACK, Id, CommandTypes.Measurement, (byte)Functions.DraviliaContinueMeasuring, null));

            // Raised once the new link's messenger is in place, so what the handlers resend goes
            // out on it.
            if (OnSuccessfulConnection != null)
            {
                OnSuccessfulConnection(this, new EventArgs());
            }
        }

        /// <summary>
        /// Returns true only when the link is up and the send did not throw; a failed send is
        /// logged and reported as false, and nothing is kept for a later try.
        /// </summary>
        public bool SendMessage(Message message)
        {
            if (Connected)
            {
                try
                {
                    Messenger.SendMessage(message);
                    return true;
                }
                catch (Exception ex)
                {
                    Diagnostics.WriteEventToWindowsLog("Exception Sending CommLayer Message: " + ex.StackTrace, EventLogEntryType.Error);
                }
            }

            return false;
        }


        /// <summary>
        /// Every exception, including ArgumentOutOfRangeException for a reply other than ACK or
        /// NACK, is caught at the end, logged and echoed as a debug event, so none leaves this
        /// method.
        /// </summary>
        protected override void HandleMessage(Message message)
        {
            try
            {
                switch (message.Reply)
                {
                    case Replies.ACK:
                        // The ACK goes back before the payload is parsed, so a message whose data
                        // fails to decode has still been acknowledged.
                        Messenger.SendACK(message);
                        if ((message.CommandType == CommandTypes.Measurement) && (message.CommandField == (byte)CommandFields.Events.Measurement))
                        {
                            var data = message.Data;

                            #region --------------------- Debug ---------------------
                            var debug = new System.Text.StringBuilder();
                            // The byte dump is built only for non-empty data; null data then fails
                            // at the MemoryStream below and lands in the outer catch.
                            if (data != null && data.Length > 0)
                            {
                                for (var j = 0; j < data.Length; j++)
                                {
                                    debug.Append($"[{data[j]}]");
                                }
                                DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = $"Meassurement Message Received, Number of Bytes: {data.Length}, Data: {debug.ToString()}", EventType = EventArgsDebugType.DraviliaMessage });
                            }
                            #endregion

                            var path = 1;
                            var items = new System.Collections.Generic.List<float>();

                            using (var ms = new MemoryStream(data))
                            {
                                // Counts whole 4-byte words and ignores a trailing partial word.
                                // For example, 10 bytes give 2, so the path number and item 1 are
                                // read and items 2 onward are reported missing.
                                var dataLength = (int)ms.Length / sizeof(float);
                                using (var br = new BinaryReader(ms))
                                {
                                    // The first word is the path number, read as Int32; it goes
                                    // into slot 0 as a float and is kept for LastPathNumber. Data
                                    // shorter than 4 bytes throws here and is handled by the outer
                                    // catch.
                                    path = br.ReadInt32();
                                    items.Add(path);

                                    for (var i = 0; i < MessageStructure.NumberOfItems - 1; i++)//in the message that is send from boss pathnumber is already there
                                    {
                                        // Item i+1 is present only if the message has more than
                                        // i+1 words, counting the path number word. Missing items
                                        // are only reported, so the list ends short and SetValues
                                        // zero-fills the remaining slots.
                                        if (dataLength > i + 1)
                                        {
                                            // Index 62 maps to item 63, Dravilia_PathNumberLoopback, which
                                            // arrives as a 32-bit integer rather than a float, so
                                            // it is read as an int and then widened to float.
                                            if (i == 62)
                                            {
                                                items.Add(br.ReadInt32());
                                            }
                                            else
                                            {
                                                items.Add(br.ReadSingle());
                                            }
                                        }
                                        else
                                        {
                                            DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = $"{(MessageStructure.Items)(i + 1)} WAS NOT PRESENT IN THE MESSAGE", EventType = EventArgsDebugType.Undefined });
                                        }
                                    }
                                }
                            }

                            var mes = new MessageStructure();
                            // If SetValues rejects the array, break leaves the switch, so no
                            // notification, path number or event follows for this message.
                            if (!mes.SetValues(items.ToArray()))
                            {
                                break;
                            }

                            //Feedbacks to Modbus.
                            DraviliaClient.Instance.ResendDraviliaNotification(SYNOLIO_DraviliaNotification.HeatStatusChange, mes.HeatStatusFeedback);

                            // Set after the heat status has been resent and before subscribers see
                            // the measurement.
                            DraviliaClient.Instance.LastPathNumber = path;

                            if (OnMeasurementReceived != null)
                                OnMeasurementReceived(this, mes);
                        }

                        break;
                    case Replies.NACK:
                        AckReceived();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
				Diagnostics.WriteEventToWindowsLog("Exception Handling CommLayer Message: " + ex.StackTrace, EventLogEntryType.Error);
				DEBUG_OnMessageSent?.Invoke(this, new EventArgsDebug { Message = "Exception Handling CommLayer Message: " + ex.Message, EventType = EventArgsDebugType.DraviliaMessage });
			}
        }

        /// <summary>
        /// Lets other classes in the assembly raise DEBUG_OnMessageSent with this communicator as
        /// the sender.
        /// </summary>
        internal void SendDebugEvent(EventArgsDebug item)
        {
            DEBUG_OnMessageSent?.Invoke(this, item);
        }
    }
}

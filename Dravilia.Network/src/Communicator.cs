using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Dravilia.Network
{
    /// <summary>
    /// Base for both ends of a link: runs one loop that reads, sends at most one unacknowledged
    /// message at a time, and reconnects on failure.
    /// </summary>
    public abstract class Communicator
    {
        protected TcpClient Client;
        protected Timer AckTimer;
        protected Timer KeepAliveTimer;
        protected Queue<Message> OutgoingQueue;
        protected Messenger Messenger;
        protected IDs Id;

        // Communication state
        protected bool Connected;
        private bool _expectingAck;
        private bool _sendKeepAlive;

        /// <summary>
        /// Ten seconds, used both as the keep-alive period and as the wait for an ack.
        /// </summary>
        private readonly TimeSpan _defaultTimeSpan = new TimeSpan(0, 0, 0, 10);
        /// <summary>
        /// Minus one millisecond is Timeout.Infinite for System.Threading.Timer, which stops the
        /// timer or keeps it from repeating.
        /// </summary>
        private readonly TimeSpan _noSignaling = new TimeSpan(0, 0, 0, 0, -1);

        protected Communicator(IDs id)
        {
            Id = id;
            OutgoingQueue = new Queue<Message>();

            // Created without a due time, so neither callback fires until Change is called.
            AckTimer = new Timer(AckTimeout);
            KeepAliveTimer = new Timer(KeepAliveTimeout);

            Connected = false;
        }

        protected virtual void Init(TcpClient client)
        {
            Client = client;
            // Must run before DoChat, which reads and writes through Messenger.
            Messenger = new Messenger(Id, Client.GetStream());
        }

        protected virtual void Reconnect()
        {
            Disconnect();
            Connect();
        }

        protected virtual void Disconnect()
        {
            Connected = false;
            Client.Close();
        }

        /// <summary>
        /// Never returns; after any drop it reconnects and re-arms the keep-alive timer on the next
        /// pass.
        /// </summary>
        protected void DoChat()
        {
            //The following loop waits in connect, and reconnects when disconnected.
            while (true) 
            {
                KeepAliveTimer.Change(_defaultTimeSpan, _defaultTimeSpan);
                // A new link waits for no ack of the old one, so keep-alives and queued messages
                // go out again.
                AckReceived();

                while (Connected)
                {
                    //Read and handle incoming command
                    try
                    {
                        // TcpClient.Connected shows the state as of the last socket operation, so
                        // a silent peer is found only by a failed read or write or by the ack
                        // timeout.
                        if (Client.Connected)
                        {
                            
                            //Incoming message
                            var message = Messenger.ReadMsg();
                            if (message != null)
                            {
                                HandleMessage(message);
                            }
                            else
                            {
                                // Sleeps when idle so the loop does not spin on an empty socket.
                                Thread.Sleep(50);
                            }

                            //Send outgoing message
                                
                                
                                if (!_expectingAck)
                                //If we're not waiting for an ack of the previous message, no need to wait. If there are more on the queue, send those too.
                                //If this socket dies in the middle of a handful of messages, what happens? This socket will be disposed of and a new one
                                //will take its place when it reconnects. Simple handling should be fine.
                                {
                                    // The keep-alive goes first and also waits for an ack, so a
                                    // dead peer is found within about 20 seconds even when nothing
                                    // is queued.
                                    if (_sendKeepAlive)
                                    {
                                        Messenger.SendKeepAlive();
                                        _sendKeepAlive = false;
                                        ExpectAck();
                                    }
                                    else if (OutgoingQueue.Count > 0)
                                    {
                                        //Sending; Enqueue may add from another thread meanwhile
                                        Message next;
                                        lock (OutgoingQueue)
                                            next = OutgoingQueue.Dequeue();
                                        Messenger.SendMessage(next);
                                        //Await ack or nack
                                        ExpectAck();
                                    }
                                }
                            Thread.Sleep(50);
                        }
                        else
                        {
                            Connected = false;
                        }
                    }
                    catch (IOException)
                    {
                        // Stream faults count as a lost link and lead to reconnect; other
                        // exceptions end the loop and reach the caller.
                        Connected = false;
                    }
                    catch (Exception)
                    {
                        Connected = false;
                        throw;
                    }
                    
                } // while connected

                Reconnect();
            } 
        }

        /// <summary>
        /// Runs on a timer thread and only sets a flag; the chat loop does the sending.
        /// </summary>
        protected virtual void KeepAliveTimeout(object state)
        {
            _sendKeepAlive = true;
        }

        //ACK Expectation
        private void ExpectAck()
        {
            // Keeps a running ack wait from being restarted, so its deadline is not pushed back.
            if(_expectingAck){ return; }
            _expectingAck = true;
            // Fires once after ten seconds; AckTimeout then drops the link.
            AckTimer.Change(_defaultTimeSpan, _noSignaling);
        }

        /// <summary>
        /// Subclasses are expected to call this from HandleMessage when an ACK or NACK arrives;
        /// otherwise no further message is sent and the link times out.
        /// </summary>
        public virtual void AckReceived()
        {
            _expectingAck = false;
            AckTimer.Change(_noSignaling, _noSignaling);
        }

        protected virtual void AckTimeout(object state)
        {
            Connected = false;
        }

        protected abstract void Connect(); //Open a tcp/ip socket
        protected abstract void HandleMessage(Message message); //Determine the command and call the appropriate function

        public void Enqueue(Message message)
        {
            lock (OutgoingQueue)
                OutgoingQueue.Enqueue(message);
        }
    }
}

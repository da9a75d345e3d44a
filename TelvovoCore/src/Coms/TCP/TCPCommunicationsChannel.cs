using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;

using Telvovo.Core.Diagnostics;

namespace Telvovo.Core.Coms.TCP
{
    public class TCPCommunicationsChannel : ICommunicationsChannel
    {
        /// <summary>
        /// Appended to every outgoing message and stripped from incoming ones, so a message body
        /// that contains this text is split at that point.
        /// </summary>
        const string MESSAGE_END_TAG = "__END__";
        /// <summary>
        /// A received message equal to this text after trimming raises OnTerminating instead of
        /// OnMessageReceived.
        /// </summary>
        public static string QUIT_LISTENER_MESSAGE = "__QUIT__";

        public event CommChannelDelegate OnConnectionOpened;
        public void DoOnConnectionOpened(CommMessage args)
        {
            // Each event is raised on its own new thread so the reader loop never waits on
            // subscribers; handler exceptions are logged on that thread.
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnConnectionOpened != null)
                        OnConnectionOpened(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }

        public event CommChannelDelegate OnConnectionClosed;
        public void DoOnConnectionClosed(CommMessage args)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnConnectionClosed != null)
                        OnConnectionClosed(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }

        public event CommChannelDelegate OnMessageReceived;
        public void DoOnMessageReceived(CommMessage args)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnMessageReceived != null)
                        OnMessageReceived(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }


        public event CommChannelDelegate OnMessageSent;
        public void DoOnMessageSent(CommMessage args)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnMessageSent != null)
                        OnMessageSent(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }


        public event CommChannelDelegate OnError;
        public void DoOnError(CommMessage args)
        {
            new System.Threading.Thread(() =>
            {
                try
                {
                    if (OnError != null)
                        OnError(this, args);
                }
                catch (System.Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }).Start();
        }


        public event CommChannelDelegate OnTerminating;
        /// <summary>
        /// Unlike the other raisers, this runs on the caller's thread, so its handlers finish
        /// before MessageReceived returns.
        /// </summary>
        public void DoOnTerminating()
        {
            try
            {
                if (OnTerminating != null)
                    OnTerminating(this, null);
            }
            catch (System.Exception ex)
            {
                LoggingController.LogError(ex);
            }
        }

        /// <summary>
        /// Read by the listener loop and by every client loop; setting it makes them exit at their
        /// next check.
        /// </summary>
        private bool _terminate = false;
        private TcpListener _listener = null;
        private List<TcpClient> _connectedClients = new List<TcpClient>();
        /// <summary>
        /// Maps each generated message ID to the client that sent the request, until SendMessage
        /// replies or Stop clears the table.
        /// </summary>
        private Dictionary<string, TcpClient> _activeRequests = new Dictionary<string, TcpClient>();

        private void ClientCommunicationsHandler(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            try
            {
                NetworkStream clientStream = tcpClient.GetStream();
                Encoding enc = Encoding.Default;
                // Kept across passes, since a message may arrive in several reads.
                List<byte> packet = new List<byte>();

                DoOnConnectionOpened(new CommMessage(String.Empty));

                while (!_terminate)
                {
                    int count = 0;
                    try
                    {
                        // Reads one byte at a time and keeps reading while the stream reports more
                        // data. For example, receiving "ping__END__" dispatches "ping" as soon as
                        // the last tag byte arrives; several messages in one burst are each
                        // dispatched as their tags complete.
                        do
                        {
                            // ReadByte blocks until a byte arrives, so a silent client keeps this
                            // thread waiting here.
                            int byteRead = clientStream.ReadByte();
                            if (byteRead != -1)
                            {
                                packet.Add((byte)byteRead);
                                //end the loop if the data recieved from client is ending with MESSAGE_END_TAG
                                string message = CompleteMessage(packet, enc);
                                if (message != null)
                                {
                                    LoggingController.Log("Message received: " + message);
                                    //send data and reset packet
                                    MessageReceived(tcpClient, message.Trim());
                                    packet.Clear();
                                }

                                count++;
                            }
                        } while (clientStream.DataAvailable);
                    }
                    catch (Exception)
                    {
                        count = 0;
                    }

					// A pass that read no bytes, because the stream ended or a read threw, ends
					// this client's loop.
					if (count == 0)
                        break;
                }

                tcpClient.Close();
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }

            // Runs whether the loop ended normally or by exception, so a finished client is taken
            // off the list.
            RemoveClient(tcpClient);
        }

        /// <summary>
        /// The text of a message whose bytes end with MESSAGE_END_TAG, without the tag, or null while
        /// the tag has not arrived. The bytes are decoded together in the sender's encoding, so a
        /// character of several bytes stays one character.
        /// </summary>
        private static string CompleteMessage(List<byte> packet, Encoding enc)
        {
            int tagLength = enc.GetByteCount(MESSAGE_END_TAG);
            if (packet.Count < tagLength || enc.GetString(packet.GetRange(packet.Count - tagLength, tagLength).ToArray()) != MESSAGE_END_TAG)
                return null;
            return enc.GetString(packet.ToArray(), 0, packet.Count - tagLength);
        }

        private void RemoveClient(TcpClient client)
        {
            // While terminating, Stop clears the whole list itself, and no closed event is raised
            // for each client.
            if (!_terminate)
            {
                lock (_connectedClients)
                {
                    _connectedClients.Remove(client);
                }

                DoOnConnectionClosed(new CommMessage(String.Empty));
            }
        }

        private void ListenerThreadFunction()
        {
            try
            {
                _listener.Start();
                LoggingController.Log(string.Format("Listerner started. IP = {0} PORT = {1}", ((IPEndPoint)_listener.LocalEndpoint).Address, ((IPEndPoint)_listener.LocalEndpoint).Port.ToString()));

                // In debug mode a throwaway client connects once to confirm the listener accepts
                // connections; that connection is then accepted and handled like any other.
                if (LoggingController.DEBUG)
                    TestListenerConnection();

                LoggingController.Log("Listener ready and waiting for connection...");

                while (!_terminate)
                {
                    // Polls Pending every 500 ms instead of blocking in AcceptTcpClient, so the
                    // loop notices _terminate within about half a second.
                    if (!_listener.Pending())
                        System.Threading.Thread.Sleep(500);
                    else
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        if (client != null)
                        {
                            // A client accepted just as termination begins is closed at once
                            // instead of being handled.
                            if (_terminate)
                                client.Close();
                            else
                            {
                                // Listed before its handler starts, so a client that leaves at
                                // once is still taken off the list.
                                lock (_connectedClients)
                                {
                                    _connectedClients.Add(client);
                                }
                                //handle client communcations
                                new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(ClientCommunicationsHandler)).Start(client);
                            }
                        }
                    }
                }

                //stop the communications channel
                Stop();
            }
            catch (Exception ex)
            {
                //ignore exception if the listener was intentially stopped
                if (!_terminate)
                    LoggingController.LogError(ex);
            }
        }

        private void TestListenerConnection()
        {
            LoggingController.Log("Testing listener...");
            TcpClient client = new TcpClient();
            try
            {
                client.Connect((IPEndPoint)_listener.LocalEndpoint);
                LoggingController.Log("Connected to listener successfully.");
            }
            catch (Exception ex)
            {
                LoggingController.Log("Failed to connect to lister. Error = [{0}]" + ex.ToString());
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Creates a listener and thread only when none exists; calling Start again while running
        /// just clears _terminate and ignores the new port.
        /// </summary>
        public void Start(int port)
        {
            _terminate = false;
            if (_listener == null)
            {
                // Binds only to the loopback address, so only processes on this machine can
                // connect.
                _listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
                System.Threading.Thread listenerThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenerThreadFunction));
                listenerThread.Start();
            }
        }

        /// <summary>
        /// Sets _terminate first so the listener and client loops exit and their errors are not
        /// logged. It then closes connected clients and drops pending requests, which receive no
        /// reply. Clearing _listener lets the call at the end of the listener thread run again
        /// without effect.
        /// </summary>
        public void Stop()
        {
            _terminate = true;
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }

            lock (_connectedClients)
            {
                foreach (TcpClient client in _connectedClients)
                {
                    if (client.Connected)
                        client.Close();
                }

                _connectedClients.Clear();
            }

            lock (_activeRequests)
            {
                _activeRequests.Clear();
            }
        }

        private void MessageReceived(TcpClient client, string message)
        {
            if (!string.IsNullOrEmpty(message))
            {
                try
                {
                    
                    // Compared after the caller's trim; the quit message gets no ID and no table
                    // entry.
                    if (message == QUIT_LISTENER_MESSAGE)
                        DoOnTerminating(); //terminate listener on QUIT_LISTENER_MESSAGE
                    else
                    {
                        CommMessage msgArgs = null;

                        // The "N" format gives 32 hex digits with no hyphens, the same shape as
                        // the ID constants in CommMessage.
                        string msgID = Guid.NewGuid().ToString("N");
				
                        msgArgs = new CommMessage(msgID, message);
                        //add request to active requests
                        lock (_activeRequests)
                        {
                            // Added before the event is raised so that a quick reply from a
                            // subscriber finds its client; Dictionary.Add throws if the ID is
                            // already present.
                            _activeRequests.Add(msgID, client);
                        }
                        DoOnMessageReceived(msgArgs);
                    }
                }
                catch (Exception ex)
                {
                    LoggingController.LogError(ex);
                }
            }
        }

        /// <summary>
        /// Writes the trimmed message plus the end tag in the default encoding. When
        /// waitForResponse is set, it reads until the tag arrives or the connection ends, however
        /// many reads that takes, and returns the text without the tag; otherwise it returns null.
        /// Errors are logged, and the method then returns null.
        /// </summary>
        public static string SendClientMessage(TcpClient client, string message, bool waitForResponse)
        {
            string response = null;
            try
            {
                LoggingController.Log("Sending Message: " + message);
                Encoding enc = Encoding.Default;
                byte[] data = enc.GetBytes(message.Trim() + MESSAGE_END_TAG);
                
                if (client.Connected)
                {
                    NetworkStream stream = client.GetStream();
                    stream.Write(data, 0, data.Length);
                    stream.Flush();

                    if (waitForResponse)
                    {
                        List<byte> packet = new List<byte>();
                        int byteRead;
                        while (response == null && (byteRead = stream.ReadByte()) != -1)
                        {
                            packet.Add((byte)byteRead);
                            message = CompleteMessage(packet, enc);
                            if (message != null)
                            {
                                LoggingController.Log("Message received: " + message);
                                response = message;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingController.LogError(ex);
            }

			return response;
        }

        private void BroadcastMessage(CommMessage msg)
        {
            // Connected clients are copied under the lock and sent to outside it, so slow sends
            // never hold the list.
            string data = msg.ToString();
            List<TcpClient> clients = new List<TcpClient>();

            lock (_connectedClients)
            {
                foreach (TcpClient c in _connectedClients)
                {
                    if (c.Connected)
                        clients.Add(c);
                }
            }

            foreach (TcpClient client in clients)
            {
                SendClientMessage(client, data, false);
            }
        }

        /// <summary>
        /// A message whose ID is in the active table goes only to the client that made that
        /// request, and the entry is then removed so a second reply with the same ID is dropped.
        /// The event ID goes to every connected client, and any other ID is ignored.
        /// </summary>
        public void SendMessage(CommMessage msg)
        {
            bool isRequest;
            lock (_activeRequests)
            {
                isRequest = _activeRequests.ContainsKey(msg.MsgID);
            }
            if (isRequest)
            {
                TcpClient client = null;
                lock (_activeRequests)
                {
                    // Checked again under the lock because Stop or another reply may have removed
                    // the entry since the first check.
                    if (_activeRequests.ContainsKey(msg.MsgID))
                        client = _activeRequests[msg.MsgID];
                }

                if (client != null && client.Connected)
                {
                    SendClientMessage(client, msg.ToString(), false);
                }

                // Removed even when the client has gone, so the table does not keep its entry.
                lock (_activeRequests)
                {
                    _activeRequests.Remove(msg.MsgID);
                }
            }
            else if (msg.MsgID == CommMessage.EVENT_MSG_ID)
            {
                BroadcastMessage(msg);
            }
        }
    }
}

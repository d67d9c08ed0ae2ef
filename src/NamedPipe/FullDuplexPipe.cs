/*
 * Pairs an inbound pipe server with an outbound pipe client so one object can both receive and
 * send bytes, forwarding each call to one of the two halves. Callers start each half, which
 * connects on its own background thread, may block in the wait methods until connected, then send.
 * ShutDown closes the sender before the receiver.
 */
namespace TunePSVRSync.NamedPipe
{
    public class FullDuplexPipe
    {
        public FullDuplexPipe(string name, string targetName, string machineName = ".")
        {
            m_Receiver = new ReceiverPipe(name);
            // The receiver listens on name while the sender connects to targetName, so two peers
            // pair up by each using the other's name as its target.
            m_Sender = new SenderPipe(targetName, machineName);
        }

        public bool IsSenderConnected
        {
            get { return m_Sender != null && m_Sender.IsConnected; }
        }

        public bool IsReceiverConnected
        {
            get { return m_Receiver != null && m_Receiver.IsConnected; }
        }

        public void StartReceiverAsync()
        {
            m_Receiver.StartAsync();
        }

        public void StartSenderAsync()
        {
            m_Sender.ConnectAsync();
        }

        public void ReceiverWaitForConnection()
        {
            m_Receiver.WaitForConnection();
        }

        public void SenderWaitForConnection()
        {
            m_Sender.WaitForConnection();
        }

        public void SendData(byte[] data)
        {
            // When the sender is not connected the data is dropped without an error.
            m_Sender.SendData(data);
        }

        /// <summary>
        /// Handlers run on the receiver's worker thread, not on the thread that subscribed.
        /// </summary>
        public event ReceiverPipe.DataReceivedEventHandler DataReceived
        {
            add { m_Receiver.DateRecieved += value; }
            remove { m_Receiver.DateRecieved -= value; }
        }

        public void ShutDown()
        {
            m_Sender.ShutDown();
            m_Receiver.ShutDown();
        }

        private ReceiverPipe m_Receiver;
        private SenderPipe m_Sender;
    }
}

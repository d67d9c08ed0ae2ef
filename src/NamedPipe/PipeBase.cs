/*
 * Holds the pipe stream shared by the receiving and sending sides and gives both the same
 * connection polling and teardown.
 */
using System.IO.Pipes;
using System.Threading;

namespace TunePSVRSync.NamedPipe
{
    public abstract class PipeBase
    {
        protected PipeBase(PipeStream pipe)
        {
            m_Pipe = pipe;
        }

        public void WaitForConnection()
        {
            // Polls every 100 ms with no timeout, and a null pipe counts as not connected.
            while (!(m_Pipe != null && m_Pipe.IsConnected))
            {
                Thread.Sleep(100);
            }
        }

        public bool IsConnected
        {
            get { return m_Pipe != null && m_Pipe.IsConnected; }
        }

        public virtual void ShutDown()
        {
            if (m_Pipe != null)
            {
                m_Pipe.Close();
                m_Pipe.Dispose();
                // Clearing the field makes a second ShutDown a no-op and keeps IsConnected false
                // afterwards.
                m_Pipe = null;
            }
        }

        protected PipeStream m_Pipe;
    }
}

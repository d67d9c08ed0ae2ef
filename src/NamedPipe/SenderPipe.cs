/*
 * Opens the client end of an outbound named pipe on the given machine, "." meaning the local one,
 * connecting on a background thread and writing raw bytes once connected.
 */
using System.IO.Pipes;
using System.Threading;

namespace TunePSVRSync.NamedPipe
{
    public class SenderPipe : PipeBase
    {
        public SenderPipe(string pipeName, string machineName = ".")
            : base(new NamedPipeClientStream(machineName, pipeName, PipeDirection.Out))
        {
        }

        public void ConnectAsync()
        {
            Thread connectThread = new Thread(ClientConnect);
            connectThread.Start();
        }

        private void ClientConnect()
        {
            try
            {
                ((NamedPipeClientStream)m_Pipe).Connect(30000);
            }
            catch
            {
                // Nothing on this thread could catch a rethrow, so a timed-out sender is only shut down.
                ShutDown();
            }
        }

        public void SendData(byte[] data)
        {
            if (IsConnected)
            {
                // A write error, such as a broken pipe, propagates to the SendData caller.
                m_Pipe.Write(data, 0, data.Length);
            }
        }
    }
}

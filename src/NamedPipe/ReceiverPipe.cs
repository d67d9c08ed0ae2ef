/*
 * Serves an inbound named pipe: one thread waits for a client, then a second thread reads chunks
 * and queues them on a ThreadQueue, whose worker raises DateRecieved with each chunk. StartAsync
 * has to run before a client can connect. ShutDown clears the keep-alive flag, then disconnects
 * and closes the pipe, which lets the waiting or reading thread exit.
 */
using System.IO.Pipes;
using System.Threading;

namespace TunePSVRSync.NamedPipe
{
    public class ReceiverPipe : PipeBase
    {
        public ReceiverPipe(string pipeName)
            : base(new NamedPipeServerStream(pipeName, PipeDirection.In))
        {
            m_pipeName = pipeName;
            m_keepAlive = true;
        }

        public void StartAsync()
        {
            Thread waitForClientThread = new Thread(WaitForClient);
            waitForClientThread.Start();
        }

        void WaitForClient()
        {
            try
            {
                ((NamedPipeServerStream)m_Pipe).WaitForConnection();
            }
            catch when (!m_keepAlive)
            {
                // ShutDown closed the pipe before a client arrived.
                return;
            }
            StartReceiverThread();
        }

        void StartReceiverThread()
        {
            m_keepAlive = true;
            var thr = new Thread(HandleCom) { Name = m_pipeName + "ReceiverPipeThread" };
            thr.Start();
        }

        void HandleCom()
        {
            // Events are raised on this worker, not the reading thread, so a slow handler does not
            // hold up reads; 2000 is how long, in ms, the worker blocks between checks of its stop
            // flag.
            ThreadQueue<byte[]> workerThread = new ThreadQueue<byte[]>(WorkerFunc, 2000, m_pipeName + "ReceiverPipeWorkerThread");
            byte[] bufferData = new byte[65536];
            byte[] resultData = null;
            while (m_keepAlive)
            {
                try
                {
                    // At most 64 KiB comes back per call, so a longer message arrives as several
                    // chunks, each raised on its own.
                    int numOfBytes = m_Pipe.Read(bufferData, 0, bufferData.Length);
                    if (numOfBytes > 0)
                    {
                        // A fresh array is needed because bufferData is overwritten by the next
                        // Read while the worker may still hold this chunk; a 10-byte read yields a
                        // 10-byte copy.
                        resultData = new byte[numOfBytes];
                        for (int i = 0; i < resultData.Length; i++)
                        {
                            resultData[i] = bufferData[i];
                        }
                        workerThread.Add(resultData);
                    }
                    else
                    {
                        // Read returns 0 once the peer has closed its end.
                        break;
                    }
                }
                catch
                {
                    // Read fails once ShutDown disposes the pipe; Terminate still hands on chunks
                    // queued before the failure.
                    if (workerThread != null)
                    {
                        workerThread.Terminate();
                        workerThread = null;
                    }
                    break;
                }
            }
            if (workerThread != null)
            {
                workerThread.Terminate();
                workerThread = null;
            }
        }

        void WorkerFunc(byte[] data)
        {
            // Copying the event to a local keeps the null check and the call on the same handler
            // list.
            var handler = DateRecieved;
            if (handler != null)
                handler(data);
        }

        public delegate void DataReceivedEventHandler(byte[] data);

        public event DataReceivedEventHandler DateRecieved;

        public override void ShutDown()
        {
            m_keepAlive = false;
            // The pause gives the reading loop a chance to see the cleared flag before the pipe is
            // torn down.
            Thread.Sleep(100);

            // Disconnect is only valid on a connected server stream, hence the guard.
            if (IsConnected)
                ((NamedPipeServerStream)m_Pipe).Disconnect();
            base.ShutDown();
        }

        private bool m_keepAlive;
        private string m_pipeName;
    }
}

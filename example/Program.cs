using System;
using System.Text;
using TunePSVRSync.NamedPipe;

namespace TunePSVRSync.Example
{
    /// <summary>
    /// Talks to a second copy of itself started with the two pipe names swapped: each line read from
    /// standard input is sent to the peer, and each chunk received is printed.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: example <local pipe name> <peer pipe name>");
                return;
            }

            FullDuplexPipe pipe = new FullDuplexPipe(args[0], args[1]);
            pipe.DataReceived += data => Console.WriteLine("received: " + Encoding.UTF8.GetString(data));
            pipe.StartReceiverAsync();
            pipe.StartSenderAsync();
            Console.WriteLine("waiting for the peer on " + args[1] + "...");
            pipe.ReceiverWaitForConnection();
            pipe.SenderWaitForConnection();
            Console.WriteLine("connected; type lines to send, end input to quit");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                pipe.SendData(Encoding.UTF8.GetBytes(line));
            }
            pipe.ShutDown();
        }
    }
}

/*
 * Exercises the named-pipe classes end to end inside one process. The first test wires two
 * FullDuplexPipe instances with swapped local and peer names. It exchanges one message each way
 * and checks the bytes, the thread that delivers them, and that ShutDown disconnects and can be
 * repeated. The second test drives ReceiverPipe and SenderPipe directly through an early shutdown,
 * a send before connecting, a large message, a sender that closes and an unanswered connect. The
 * helpers give unique names, bound blocking waits and read shared lists under their lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TunePSVRSync.NamedPipe;
using Xunit;

namespace TunePSVRSync.Tests
{
    public class NamedPipeTests
    {
        /// <summary>
        /// One bound for every wait and spin, so a hang fails an assertion instead of blocking the
        /// run.
        /// </summary>
        static readonly TimeSpan s_timeout = TimeSpan.FromSeconds(10);

        static string FreshName()
        {
            // The "N" format gives 32 hex digits without dashes, so no two pipes in a run share a
            // name.
            return "t" + Guid.NewGuid().ToString("N");
        }

        static void Within(Action wait)
        {
            // Task.Run moves the blocking call off the test thread so Wait can give up after the
            // timeout; the task is not cancelled then.
            Assert.True(Task.Run(wait).Wait(s_timeout));
        }

        static int CountOf(List<byte> received)
        {
            // Handlers add on receiver worker threads, so counts are read under the same lock they
            // take.
            lock (received)
            {
                return received.Count;
            }
        }

        [Fact]
        public void FullDuplexPeersExchangeBytesOnTheirReceiverWorkerThreads()
        {
            string nameA = FreshName();
            string nameB = FreshName();
            FullDuplexPipe a = new FullDuplexPipe(nameA, nameB);
            // Each pipe's local name is the other's peer name, so each sender reaches the other's
            // receiver.
            FullDuplexPipe b = new FullDuplexPipe(nameB, nameA);
            List<byte> receivedByA = new List<byte>();
            List<byte> receivedByB = new List<byte>();
            string threadOfA = null;
            string threadOfB = null;
            a.DataReceived += data => { lock (receivedByA) { receivedByA.AddRange(data); threadOfA = Thread.CurrentThread.Name; } };
            b.DataReceived += data => { lock (receivedByB) { receivedByB.AddRange(data); threadOfB = Thread.CurrentThread.Name; } };

            // All four sides start before any wait, because each wait needs the opposite side
            // already listening or connecting.
            a.StartReceiverAsync();
            b.StartReceiverAsync();
            a.StartSenderAsync();
            b.StartSenderAsync();
            Within(a.ReceiverWaitForConnection);
            Within(a.SenderWaitForConnection);
            Within(b.ReceiverWaitForConnection);
            Within(b.SenderWaitForConnection);
            Assert.True(a.IsSenderConnected && a.IsReceiverConnected);

            byte[] fromA = Encoding.UTF8.GetBytes("from a");
            byte[] fromB = Encoding.UTF8.GetBytes("sent by b");
            a.SendData(fromA);
            b.SendData(fromB);
            // The >= comparison allows the bytes to arrive over several callbacks.
            Assert.True(SpinWait.SpinUntil(() => CountOf(receivedByA) >= fromB.Length && CountOf(receivedByB) >= fromA.Length, s_timeout));
            a.ShutDown();
            b.ShutDown();

            Assert.Equal(fromB, receivedByA);
            Assert.Equal(fromA, receivedByB);
            // The expected name is the local pipe name plus a fixed suffix, so delivery must
            // happen on that pipe's receiver worker, not the test thread.
            Assert.Equal(nameA + "ReceiverPipeWorkerThread", threadOfA);
            Assert.Equal(nameB + "ReceiverPipeWorkerThread", threadOfB);
            Assert.False(a.IsSenderConnected || a.IsReceiverConnected);
            // A second ShutDown must not throw and leaves both flags false.
            a.ShutDown();
            Assert.False(a.IsSenderConnected || a.IsReceiverConnected);
        }

        [Fact]
        public void OneWaySendAndReceiveSurviveAnEarlyShutDownAPeerThatClosesAndAConnectTimeout()
        {
            string name = FreshName();
            SenderPipe unanswered = new SenderPipe(FreshName());
            // Timing starts here so the later sleep ends just past the connect limit.
            unanswered.ConnectAsync();
            Stopwatch sinceConnect = Stopwatch.StartNew();
            ReceiverPipe shutBeforeAnyClient = new ReceiverPipe(name);
            shutBeforeAnyClient.StartAsync();
            // A new receiver then reuses the same name, which must succeed.
            shutBeforeAnyClient.ShutDown();
            ReceiverPipe receiver = new ReceiverPipe(name);
            SenderPipe sender = new SenderPipe(name);
            List<byte[]> chunks = new List<byte[]>();
            Thread worker = null;
            receiver.DateRecieved += data => { lock (chunks) { chunks.Add(data); worker = Thread.CurrentThread; } };

            // Sent before ConnectAsync; the later equality with message alone requires these three
            // bytes never arrive.
            sender.SendData(new byte[] { 1, 2, 3 });
            receiver.StartAsync();
            sender.ConnectAsync();
            Within(receiver.WaitForConnection);
            Within(sender.WaitForConnection);
            // Values repeat every 251 bytes, so chunk boundaries fall at varying offsets and any
            // reordered or lost chunk breaks the equality.
            byte[] message = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray();
            sender.SendData(message);
            sender.ShutDown();
            Assert.True(SpinWait.SpinUntil(() => { lock (chunks) { return chunks.Sum(c => c.Length) >= message.Length; } }, s_timeout));
            // The worker must end by itself once the sender closes, before receiver.ShutDown is
            // called.
            Assert.True(worker.Join(s_timeout));
            receiver.ShutDown();

            lock (chunks)
            {
                // With at most 65536 bytes a chunk, 200000 bytes need at least four callbacks.
                Assert.All(chunks, c => Assert.InRange(c.Length, 1, 65536));
                Assert.Equal(message, chunks.SelectMany(c => c).ToArray());
            }
            // The connect gives up after 30 seconds; the process lives on and sending drops the bytes.
            Thread.Sleep(TimeSpan.FromSeconds(31) - sinceConnect.Elapsed);
            unanswered.SendData(message);
            // SendData after the failed connect must return without throwing.
            Assert.False(unanswered.IsConnected);
        }
    }
}

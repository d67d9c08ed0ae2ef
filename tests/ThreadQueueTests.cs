/*
 * Checks ThreadQueue<int> with a per-item handler and a per-batch handler. One thousand items
 * added from one thread must come out in order. Nothing added after Terminate may be handed on.
 * Terminate called while the handler is blocked must still deliver the item queued before it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace TunePSVRSync.Tests
{
    public class ThreadQueueTests
    {
        [Fact]
        public void ItemsAndBatchesArriveInOrderAndTerminateHandsOnWhatWasQueuedBeforeItOnly()
        {
            IEnumerable<int> added = Enumerable.Range(0, 1000);
            List<int> items = new List<int>();
            List<int[]> batches = new List<int[]>();
            // The lambda's parameter type picks the overload: int is handed one item at a time,
            // int[] a batch.
            ThreadQueue<int> perItem = new ThreadQueue<int>((int item) => { lock (items) { items.Add(item); } }, 2000, "perItem");
            ThreadQueue<int> perBatch = new ThreadQueue<int>((int[] batch) => { lock (batches) { batches.Add(batch); } }, 2000, "perBatch");
            foreach (int item in added)
            {
                perItem.Add(item);
                perBatch.Add(item);
            }

            // The int timeout is in milliseconds.
            Assert.True(SpinWait.SpinUntil(() => { lock (items) { return items.Count >= 1000; } }, 10000));
            Assert.True(SpinWait.SpinUntil(() => { lock (batches) { return batches.Sum(b => b.Length) >= 1000; } }, 10000));
            perItem.Terminate();
            perBatch.Terminate();
            // Must not throw, and the flattened equality below shows -1 never reaches a batch.
            perBatch.Add(-1);

            Assert.Equal(added, items);
            // Batches are flattened, so their sizes may vary but the order may not.
            Assert.Equal(added, batches.SelectMany(b => b));

            // Item 2 is queued while item 1 is being handled, and Terminate comes before item 1 ends.
            ManualResetEventSlim started = new ManualResetEventSlim(false);
            ManualResetEventSlim gate = new ManualResetEventSlim(false);
            List<int> handed = new List<int>();
            // started shows item 1 is inside the handler; gate keeps it there.
            ThreadQueue<int> held = new ThreadQueue<int>((int item) => { started.Set(); gate.Wait(); handed.Add(item); }, 2000, "held");
            held.Add(1);
            started.Wait();
            held.Add(2);
            Thread terminating = new Thread(held.Terminate);
            terminating.Start();
            // Gives Terminate time to begin before gate opens; timing only, not a guarantee.
            Thread.Sleep(100);
            gate.Set();
            Assert.True(terminating.Join(10000));
            Assert.Equal(new[] { 1, 2 }, handed);
        }
    }
}

/*
 * Runs one worker thread that drains a locked list in batches and passes each batch to an action,
 * so producers never wait for processing. Add appends under the lock and signals the event; the
 * worker waits on it for at most maxThreadBlock ms, takes everything queued and calls the action
 * outside the lock. Terminate stops intake, wakes the worker and blocks until its last pass ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
namespace TunePSVRSync
{
    public class ThreadQueue<T>
    {
        /// <summary>
        /// Turns a per-item action into a batch action that calls it once per item, in the order
        /// they were added.
        /// </summary>
        public ThreadQueue(Action<T> action, int maxThreadBlock, string description)
            : this(new Action<T[]>(x => 
            {
                foreach (T item in x)
                {
                    action.Invoke(item);
                }
            }), maxThreadBlock, description)
        {
        }

        public ThreadQueue(Action<T[]> action, int maxThreadBlock, string description)
        {
            m_threadDead = false;
            m_maxThreadBlock = maxThreadBlock;
            m_continue = true;
            m_action = action;
            m_thread = new Thread(Worker) { Name = description };
            m_lock = new object();
            m_event = new AutoResetEvent(false);
            m_queue = new List<T>();
            m_thread.Start();
        }

        public void Add(T input)
        {
            if (!m_continue)
                return;
            lock (m_lock)
            {
                m_queue.Add(input);
            }

            m_event.Set();
        }

        public void Terminate()
        {
            // Items added after this are dropped; those queued before it are still handed on.
            m_continue = false;
            m_event.Set();
            // Polls in 1 ms steps; the event is closed only after the worker can no longer touch
            // it.
            while (!m_threadDead)
                Thread.Sleep(1);

            m_event.Close();
            m_event.Dispose();
        }

        void Worker()
        {
            // Runs one more pass after the stopped flag is seen, to hand on what was queued before.
            bool running = true;
            while (running)
            {
                running = m_continue;
                bool shouldWaitForSomething = running;

                lock(m_lock)
                {
                    // With items already queued there is nothing to wait for, so they are drained
                    // at once.
                    if (m_queue.Count > 0)
                        shouldWaitForSomething = false;
                }

                if(shouldWaitForSomething)
                    m_event.WaitOne(m_maxThreadBlock);

                T[] dq = null;
                lock (m_lock)
                {
                    // Taking the whole list under the lock lets Add carry on while the action
                    // runs; three Adds during one action become one three-item batch on the next
                    // pass.
                    dq = m_queue.ToArray();
                    m_queue.Clear();
                }

                if (dq.Length > 0)
                {
                    m_action.Invoke(dq);
                }
            }

            m_threadDead = true;
        }

        Action<T[]> m_action;
        List<T> m_queue;
        AutoResetEvent m_event;
        Thread m_thread;
        object m_lock;
        bool m_continue;
        int m_maxThreadBlock;
        /// <summary>
        /// Marked volatile so Terminate's polling loop sees the worker's final write.
        /// </summary>
        volatile bool m_threadDead;
    }
}

/*
 * Buffers outgoing messages in three priority lanes under one lock, so producers on any thread can
 * call Enqueue while consumers block in Take. Take always drains the lowest-numbered non-empty
 * lane first, so a busy lower lane can starve the higher ones. Close wakes every waiter; messages
 * already queued are still handed out, and Take returns null only once all lanes are empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ClearRemote
{
    sealed class SendQueue : IDisposable
    {
        readonly Queue<byte[]>[] lanes = new Queue<byte[]>[3];
        /// <summary>
        /// Sum of the queued message lengths, raised in Enqueue and lowered in Take.
        /// </summary>
        long pendingBytes;
        bool closed;
        readonly object gate = new object();

        public SendQueue()
        {
            for (int i = 0; i < lanes.Length; i++)
                lanes[i] = new Queue<byte[]>();
        }

        public long PendingBytes
        {
            get { lock (gate) return pendingBytes; }
        }

        public int PendingCount
        {
            get { lock (gate) { int n = 0; for (int i = 0; i < lanes.Length; i++) n += lanes[i].Count; return n; } }
        }

        public int LaneCount(SendPriority priority)
        {
            lock (gate) return lanes[(int)priority].Count;
        }

        /// <summary>
        /// After Close the message is dropped silently; Pulse wakes one waiting Take, which is
        /// enough because each call adds exactly one message.
        /// </summary>
        public void Enqueue(byte[] message, SendPriority priority)
        {
            lock (gate)
            {
                if (closed) return;
                lanes[(int)priority].Enqueue(message);
                pendingBytes += message.Length;
                Monitor.Pulse(gate);
            }
        }

        /// <summary>Blocking take. Returns null when closed and empty.</summary>
        public byte[] Take()
        {
            lock (gate)
            {
                while (true)
                {
                    for (int i = 0; i < lanes.Length; i++)
                    {
                        if (lanes[i].Count > 0)
                        {
                            byte[] b = lanes[i].Dequeue();
                            pendingBytes -= b.Length;
                            return b;
                        }
                    }
                    if (closed) return null;
                    Monitor.Wait(gate);
                }
            }
        }

        public void Close()
        {
            lock (gate) { closed = true; Monitor.PulseAll(gate); }
        }

        public void Dispose() { Close(); }
    }
}

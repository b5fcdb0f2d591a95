// Stand-in for the device: one open HID stream. Every open stream gets its own copy of each input
// report; a request's reply is queued on the stream that wrote it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;

namespace DeviceStandIn
{
    public sealed class StandInStream : HidStream
    {
        private const int MaxQueued = 256;
        private readonly StandInDevice device;
        private readonly Queue<byte[]> queue = new Queue<byte[]>();
        private bool closed;

        internal StandInStream(StandInDevice device) : base(device)
        {
            this.device = device;
            ReadTimeout = Timeout.Infinite;
            WriteTimeout = Timeout.Infinite;
        }

        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }

        internal void Enqueue(byte[] report)
        {
            lock (queue)
            {
                if (queue.Count >= MaxQueued) queue.Dequeue();
                queue.Enqueue(report);
                Monitor.PulseAll(queue);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (queue)
            {
                var deadline = DateTime.UtcNow.AddMilliseconds(ReadTimeout < 0 ? int.MaxValue / 2 : ReadTimeout);
                while (queue.Count == 0)
                {
                    if (closed) throw new IOException("The stream is closed.");
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) throw new TimeoutException();
                    Monitor.Wait(queue, left);
                }
                byte[] report = queue.Dequeue();
                int n = Math.Min(count, report.Length);
                Array.Copy(report, 0, buffer, offset, n);
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (closed) throw new IOException("The stream is closed.");
            var frame = new byte[StandInDevice.ReportLength];
            Array.Copy(buffer, offset, frame, 0, Math.Min(count, frame.Length));
            byte[] reply = device.Handle(frame);
            if (reply != null) Enqueue(reply);
        }

        /// <summary>
        /// Feature reports throw NotSupportedException in this stub, whereas HidSharp's HidStream
        /// exchanges them with the device; this applies to GetFeature and SetFeature alike.
        /// </summary>
        public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            lock (queue)
            {
                closed = true;
                Monitor.PulseAll(queue);
            }
            device.Detach(this);
            base.Dispose(disposing);
        }
    }
}

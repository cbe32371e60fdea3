/*
 * Small, independent extension helpers for lists, wait handles, streams, DateTime values and UTF-8
 * bytes. No helper shares state with another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenviRix.Misc
{
    public static class ExtensionMethods
    {
        public static void AddSorted<T>(this IList<T> list, T item, IComparer<T>? comparer = null)
        {
            if (comparer == null)
            {
                comparer = Comparer<T>.Default;
            }

            int i = 0;
            // The scan stops at the first element not less than item, so the list must already be
            // sorted by the same comparer. Inserting 3 into [1,3,5] stops at index 1, placing the
            // new 3 before the existing equal one. With CheckedOutDateComparer this keeps the list
            // newest first.
            for (; i < list.Count && comparer.Compare(list[i], item) < 0; i++);

            list.Insert(i, item);
        }

        public static Task<T> ToTask<T>(this EventWaitHandle waitHandle, Func<T> resultAction)
        {
            if (waitHandle == null) throw new ArgumentNullException("waitHandle");

            var tcs = new TaskCompletionSource<T>();
            var rwh = ThreadPool.RegisterWaitForSingleObject(waitHandle,
              delegate { tcs.TrySetResult(resultAction()); }, null, -1, true);
            var t = tcs.Task;
            // Unregistering after completion releases the thread-pool wait registration.
            t.ContinueWith(_ => rwh.Unregister(null));
            return t;
        }

        public static byte[] ReadToEnd(this Stream stream)
        {
            long originalPosition = 0;

            // A seekable stream is read from its start regardless of its current position.
            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each read fills the unused tail of the buffer, which starts at 4096 bytes.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        // A full buffer needs one probe byte to tell end of stream from more data.
                        // For a 5000-byte stream, 4096 bytes fill the buffer and the probe finds
                        // more. The buffer then doubles to 8192 holding 4097 bytes, and the next
                        // read returns the remaining 903.
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // The result is trimmed to the exact length unless the data filled the buffer
                // exactly.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                // Restores the caller's position even when reading throws. A non-seekable stream
                // stays consumed.
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }

        public static DateTime TruncateMilliseconds(this DateTime self)
        {
            // Truncate
            long remainder = self.Ticks % TimeSpan.TicksPerMillisecond;
            // Subtracting the sub-millisecond remainder keeps Kind. With 10,000 ticks per
            // millisecond, 12,345,678 ticks leaves remainder 5,678 and becomes 12,340,000.
            self = self.AddTicks(-remainder);

            return self;
        }

        public static string GetText(this byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }
    }
}

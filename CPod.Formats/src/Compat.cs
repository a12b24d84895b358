// Runtime APIs that net48 lacks and Polyfill does not supply, with the same names and semantics.
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace System.IO
{
    /// <summary>Positional file reads and writes (pread/pwrite): they never move a shared file
    /// position, so one handle can be read from several threads at once.</summary>
    internal static class RandomAccess
    {
        private static readonly bool Unix = Environment.OSVersion.Platform == PlatformID.Unix;

        public static unsafe int Read(SafeFileHandle handle, Span<byte> buffer, long fileOffset)
        {
            if (buffer.IsEmpty) return 0;
            fixed (byte* p = buffer)
            {
                if (Unix)
                {
                    long n = pread(Fd(handle), p, (IntPtr)buffer.Length, fileOffset).ToInt64();
                    return n < 0 ? throw new IOException($"Read failed (errno {Marshal.GetLastWin32Error()}).") : (int)n;
                }
                var ov = Overlapped(fileOffset);
                if (ReadFile(handle, p, buffer.Length, out int read, ref ov)) return read;
                int err = Marshal.GetLastWin32Error();
                return err == 38 ? 0 : throw new IOException($"Read failed (error {err})."); // 38: end of file
            }
        }

        public static unsafe void Write(SafeFileHandle handle, ReadOnlySpan<byte> buffer, long fileOffset)
        {
            fixed (byte* p = buffer)
            {
                int done = 0;
                while (done < buffer.Length)
                {
                    int n;
                    if (Unix)
                        n = (int)pwrite(Fd(handle), p + done, (IntPtr)(buffer.Length - done), fileOffset + done).ToInt64();
                    else
                    {
                        var ov = Overlapped(fileOffset + done);
                        n = WriteFile(handle, p + done, buffer.Length - done, out int w, ref ov) ? w : -1;
                    }
                    if (n <= 0) throw new IOException($"Write failed (error {Marshal.GetLastWin32Error()}).");
                    done += n;
                }
            }
        }

        private static int Fd(SafeFileHandle handle) => (int)handle.DangerousGetHandle();

        private static NativeOverlapped Overlapped(long offset)
            => new() { OffsetLow = unchecked((int)offset), OffsetHigh = (int)(offset >> 32) };

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe IntPtr pread(int fd, byte* buf, IntPtr count, long offset);

        [DllImport("libc", SetLastError = true)]
        private static extern unsafe IntPtr pwrite(int fd, byte* buf, IntPtr count, long offset);

        [DllImport("kernel32", SetLastError = true)]
        private static extern unsafe bool ReadFile(SafeFileHandle h, byte* buf, int count, out int read, ref NativeOverlapped ov);

        [DllImport("kernel32", SetLastError = true)]
        private static extern unsafe bool WriteFile(SafeFileHandle h, byte* buf, int count, out int written, ref NativeOverlapped ov);
    }
}

namespace System
{
    internal static class MathCompat
    {
        extension(Math)
        {
            public static double Log2(double x) => Math.Log(x, 2);
        }
    }
}

namespace System
{
    internal static class ArrayCompat
    {
        extension(Array)
        {
            /// <summary>The largest number of elements an array may hold.</summary>
            public static int MaxLength => 0x7FFFFFC7;

            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }

            public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
        }
    }
}

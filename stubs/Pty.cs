// Stand-in for the serial line to an instrument: a pseudo-terminal opened through libc, whose
// slave end is the port the library opens and whose master end the stand-in answers on.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace MixHardware.Stubs
{
    public sealed class Pty : IDisposable
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int poll(ref PollFd fds, uint nfds, int timeout);
        [DllImport("libc")] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);

        private readonly int master, slave;

        public string PortName { get; private set; }

        public Pty()
        {
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("No pseudo-terminal: error " + Marshal.GetLastWin32Error());
            PortName = Marshal.PtrToStringAnsi(ptsname(master));
            // The slave stays open here too, so the master's reads don't end when the library
            // closes its port; it is set raw so no byte is changed on the way.
            slave = open(PortName, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
        }

        /// <summary>Reads what the library sent; an empty array when nothing came within the wait.</summary>
        public byte[] Read(int waitMilliseconds)
        {
            var fds = new PollFd { fd = master, events = POLLIN };
            if (poll(ref fds, 1, waitMilliseconds) <= 0)
                return new byte[0];
            var buf = new byte[4096];
            int n = (int)read(master, buf, (IntPtr)buf.Length);
            if (n <= 0)
                return new byte[0];
            Array.Resize(ref buf, n);
            return buf;
        }

        public void Write(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            int done = 0;
            while (done < bytes.Length)
            {
                var rest = new byte[bytes.Length - done];
                Array.Copy(bytes, done, rest, 0, rest.Length);
                int n = (int)write(master, rest, (IntPtr)rest.Length);
                if (n <= 0)
                    return;
                done += n;
            }
        }

        public void Dispose()
        {
            close(slave);
            close(master);
        }
    }
}

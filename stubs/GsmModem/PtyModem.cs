// Stand-in for a GSM modem (a device: not rebuilt, only a plain stand-in that lets SMSService run).
// It opens a pseudo-terminal, links its serial end at the path it is given, keeps an SMS store and answers
// the AT commands that SMSService sends, in a modem's text-mode formats, with no echo.
// Run as a program, each input line "<sender> <text>" is stored as a received SMS and each SMS sent is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace GsmModem
{
    public class PtyModem : IDisposable
    {
        private const string OK = "\r\nOK\r\n";
        private const char CtrlZ = (char)26;

        private class StoredSms
        {
            public int Index;
            public string Sender;
            public string Text;
            public string Received;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short Revents;
        }

        public event Action<string, string> SmsSent;
        private readonly string _path;
        private readonly int _master;
        private readonly int _slave;
        private readonly List<StoredSms> _store = new List<StoredSms>();
        private readonly Thread _thread;
        private volatile bool _running = true;
        private int _nextIndex = 1;
        private int _nextReference = 1;
        private string _number;

        public PtyModem(string path)
        {
            if (openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed, errno " + Marshal.GetLastWin32Error());
            }
            byte[] termios = new byte[256];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, 0, termios);
            _path = path;
            File.Delete(path);
            File.CreateSymbolicLink(path, Marshal.PtrToStringAnsi(ptsname(_master)));
            _thread = new Thread(serve);
            _thread.IsBackground = true;
            _thread.Start();
        }

        public int Stored
        {
            get
            {
                lock (_store)
                {
                    return _store.Count;
                }
            }
        }

        public void Receive(string sender, string text)
        {
            lock (_store)
            {
                // Every timestamp carries a fixed "+00" zone after the local time, whereas a modem
                // gives the zone its network reports, in quarter-hours.
                _store.Add(new StoredSms()
                {
                    Index = _nextIndex++,
                    Sender = sender,
                    Text = text,
                    Received = DateTime.Now.ToString("yy/MM/dd,HH:mm:ss", CultureInfo.InvariantCulture) + "+00"
                });
            }
        }

        public void Dispose()
        {
            _running = false;
            _thread.Join();
            close(_master);
            close(_slave);
            File.Delete(_path);
        }

        private void serve()
        {
            byte[] buffer = new byte[1024];
            PollFd[] fds = new PollFd[] { new PollFd() { Fd = _master, Events = 1 } };
            string line = string.Empty;
            while (_running)
            {
                if (poll(fds, 1, 100) <= 0)
                {
                    continue;
                }
                int count = (int)read(_master, buffer, (IntPtr)buffer.Length);
                if (count <= 0)
                {
                    Thread.Sleep(100);
                    continue;
                }
                foreach (char c in Encoding.Latin1.GetString(buffer, 0, count))
                {
                    if (_number != null)
                    {
                        // Every character up to Ctrl-Z joins the text, Escape included, whereas in
                        // a modem Escape cancels the message instead of sending it.
                        if (c == CtrlZ)
                        {
                            if (SmsSent != null)
                            {
                                SmsSent(_number, line);
                            }
                            answer("\r\n+CMGS: " + _nextReference++ + "\r\n" + OK);
                            _number = null;
                            line = string.Empty;
                        }
                        else
                        {
                            line += c;
                        }
                    }
                    else if (c == '\r')
                    {
                        if (line.Length > 0)
                        {
                            answer(execute(line));
                        }
                        line = string.Empty;
                    }
                    else if (c != '\n')
                    {
                        line += c;
                    }
                }
            }
        }

        private string execute(string command)
        {
            if (command == "AT" || command == "AT+CMGF=1" || command == "AT+CPMS=\"SM\"")
            {
                return OK;
            }
            if (command == "AT+CMGL=\"ALL\"")
            {
                StringBuilder list = new StringBuilder("\r\n");
                lock (_store)
                {
                    foreach (StoredSms sms in _store)
                    {
                        // Every message is listed as "REC UNREAD" and stays so, whereas a modem in
                        // text mode marks a listed unread message as "REC READ".
                        list.Append("+CMGL: " + sms.Index + ",\"REC UNREAD\",\"" + sms.Sender + "\",,\"" + sms.Received + "\"\r\n" + sms.Text + "\r\n");
                    }
                }
                return list + OK;
            }
            int index;
            if (command.StartsWith("AT+CMGD=") && int.TryParse(command.Substring(8), out index))
            {
                lock (_store)
                {
                    _store.RemoveAll(delegate(StoredSms sms) { return sms.Index == index; });
                }
                return OK;
            }
            if (command.StartsWith("AT+CMGS=\"") && command.EndsWith("\"") && command.Length > 10)
            {
                _number = command.Substring(9, command.Length - 10);
                return "\r\n> ";
            }
            return "\r\nERROR\r\n";
        }

        private void answer(string text)
        {
            byte[] bytes = Encoding.Latin1.GetBytes(text);
            write(_master, bytes, (IntPtr)bytes.Length);
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);

        [DllImport("libc")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc")]
        private static extern int tcsetattr(int fd, int action, byte[] termios);

        [DllImport("libc")]
        private static extern int poll([In, Out] PollFd[] fds, uint count, int timeout);

        [DllImport("libc")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc")]
        private static extern int close(int fd);
    }
}

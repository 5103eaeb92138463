/*
 * Drives SMSService as a host does, against PtyModem pseudo-terminals linked at fresh temporary
 * paths. The tests cover receiving with sender filtering and shortcut expansion, sending with
 * regex stripping and from two threads at once, moving to another port, Stop, and recovery when
 * the port is missing or its modem is replaced. xUnit makes a new instance per test, so _received
 * and _sent start empty. They are filled on other threads from the service's event and the modem's
 * SmsSent, hence the locks. The assembly attribute turns off parallel tests, since one test swaps
 * Console.Out for the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GsmModem;
using SMSGateway;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMSGateway.Tests
{
    // Each test drives SMSService as a host does, against the modem stand-in on a path of its own.
    public class ModemTests
    {
        private readonly List<ShortMessage> _received = new List<ShortMessage>();
        private readonly List<string> _sent = new List<string>();

        private static string newPath()
        {
            // A GUID per path keeps each test's link apart from those of other tests and runs.
            return Path.Combine(Path.GetTempPath(), "ttyGSM-" + Guid.NewGuid().ToString("N"));
        }

        private PtyModem newModem(string path)
        {
            PtyModem modem = new PtyModem(path);
            modem.SmsSent += (number, text) => { lock (_sent) { _sent.Add(number + " " + text); } };
            return modem;
        }

        private SMSService newService(string path)
        {
            SMSService service = new SMSService();
            service.PortName = path;
            service.BaudRate = 115200;
            // "[#*]" strips '#' and '*', so "Lamp #1 is on*" reaches the modem as "Lamp 1 is on".
            service.SMSCharRegex = "[#*]";
            service.SMSShortcutCollection = new SMSShortcutCollection();
            // The first test expects "ON " to match this shortcut and arrive as "lamp on", so case
            // and the trailing space must not stop the match.
            service.SMSShortcutCollection.Add(new SMSShortcut() { Shortcut = "on", Command = "lamp on" });
            service.ShortMessageReceivedEvent += message => { lock (_received) { _received.Add(message); } };
            return service;
        }

        /// <summary>
        /// Checks the condition every 50 ms and returns false once the time has passed, so a
        /// hanging service fails an assertion instead of blocking the test.
        /// </summary>
        private static bool waitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void ReceivesFromAllowedSendersWithShortcutsReplacedAndEmptiesTheStore()
        {
            // Console.Out is captured so the "Invalid sender" line written in DebugMode can be
            // read. The finally block restores it even when the test fails, and Synchronized
            // orders writes coming from the service's threads.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                string path = newPath();
                using (PtyModem modem = newModem(path))
                {
                    modem.Receive("+38640111222", "ON ");
                    modem.Receive("+38699999999", "let me in");
                    modem.Receive("+38640333444", "Lamp 2 off");
                    SMSService service = newService(path);
                    // Senders are a comma-separated list. "+38699999999" is not in it, so its
                    // message must be logged but not raised.
                    service.AlowedSender = "+38640111222,+38640333444";
                    service.DebugMode = true;

                    Assert.True(service.Start());
                    Assert.True(service.IsRunning());
                    // Stored reaching 0 shows that all three messages, the refused one too, were
                    // deleted from the modem, not only the two raised.
                    Assert.True(waitFor(() => modem.Stored == 0 && _received.Count == 2, 5000));
                    service.Stop();
                }
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("+38640111222", _received[0].Sender);
            Assert.Equal("lamp on", _received[0].Message);
            Assert.Equal("+38640333444", _received[1].Sender);
            Assert.Equal("Lamp 2 off", _received[1].Message);
            Assert.Contains("Invalid sender:+38699999999", log.ToString());
        }

        [Fact]
        public void SendsTheTextLessWhatSMSCharRegexMatches()
        {
            string path = newPath();
            using (PtyModem modem = newModem(path))
            {
                SMSService service = newService(path);
                Assert.True(service.Start());

                Assert.True(service.SendSMS("+38640111222", "Lamp #1 is on*"));
                service.Stop();
            }

            Assert.Equal(new string[] { "+38640111222 Lamp 1 is on" }, _sent);
        }

        [Fact]
        public void SendsFromTwoThreadsAtOnceOneAfterTheOther()
        {
            string path = newPath();
            using (PtyModem modem = newModem(path))
            {
                SMSService service = newService(path);
                Assert.True(service.Start());
                bool other = false;
                Barrier barrier = new Barrier(2);
                // The Barrier releases both threads together so the two SendSMS calls overlap.
                // Both succeed only if each number and text reaches the modem unmixed, since
                // PtyModem reads one AT+CMGS exchange at a time.
                Thread thread = new Thread(() => { barrier.SignalAndWait(); other = service.SendSMS("+38640333444", "from other"); });
                thread.Start();

                barrier.SignalAndWait();
                Assert.True(service.SendSMS("+38640111222", "from this"));
                thread.Join();
                Assert.True(other);
                service.Stop();
            }

            // Sorting removes any dependence on which thread sent first.
            _sent.Sort();
            Assert.Equal(new string[] { "+38640111222 from this", "+38640333444 from other" }, _sent);
        }

        [Fact]
        public void SettingPortNameWhileRunningMovesTheServiceToTheNewPort()
        {
            string first = newPath();
            string second = newPath();
            using (PtyModem firstModem = newModem(first))
            using (PtyModem secondModem = newModem(second))
            {
                SMSService service = newService(first);
                Assert.True(service.Start());

                // Setting PortName while the service runs must move it to the second path without
                // another Start.
                service.PortName = second;
                secondModem.Receive("+38640111222", "moved");

                Assert.True(service.IsRunning());
                Assert.True(waitFor(() => secondModem.Stored == 0, 5000));
                Assert.True(service.SendSMS("+38640111222", "via second"));
                service.Stop();
            }

            Assert.Equal("moved", _received[0].Message);
            Assert.Equal(new string[] { "+38640111222 via second" }, _sent);
        }

        [Fact]
        public void StartingAgainWhileTheModemIsAwayLeavesOneWorkerPolling()
        {
            List<int> workers = new List<int>();
            string path = newPath();
            SMSService service = newService(path);
            // Records the thread that raises each message. A second Start while the first worker
            // is still trying the absent path must not leave two polling threads.
            service.ShortMessageReceivedEvent += message => { lock (workers) { workers.Add(Thread.CurrentThread.ManagedThreadId); } };
            Assert.True(service.Start());
            // For one second nothing exists at the path, so the first Start is still retrying when
            // the modem appears.
            Thread.Sleep(1000);
            using (PtyModem modem = newModem(path))
            {
                Assert.True(service.Start());

                // Messages 700 ms apart are picked up over several polls, so two polling workers
                // would show up as two thread ids.
                for (int i = 0; i < 4; i++)
                {
                    modem.Receive("+38640111222", "sms " + i);
                    Thread.Sleep(700);
                }
                Assert.True(waitFor(() => _received.Count == 4, 5000));
                service.Stop();
            }

            Assert.Single(workers.Distinct());
        }

        [Fact]
        public void StopEndsPollingAndClosesThePort()
        {
            string path = newPath();
            using (PtyModem modem = newModem(path))
            {
                SMSService service = newService(path);
                Assert.True(service.Start());
                // The second lets the worker open the port and poll before Stop.
                Thread.Sleep(1000);

                service.Stop();
                modem.Receive("+38640111222", "too late");
                // Within 1.5 s a live worker would have listed and deleted "too late"; Stored
                // staying 1 shows that polling ended.
                Thread.Sleep(1500);

                Assert.False(service.IsRunning());
                Assert.Equal(1, modem.Stored);
                Assert.False(service.SendSMS("+38640111222", "after stop"));
            }
        }

        [Fact]
        public void StartOnAMissingPortKeepsTryingUntilItAppears()
        {
            string path = newPath();
            SMSService service = newService(path);
            // Start returns true with nothing at the path, while IsRunning stays false until the
            // port opens.
            Assert.True(service.Start());
            Assert.False(service.IsRunning());

            using (PtyModem modem = newModem(path))
            {
                modem.Receive("+38640111222", "hello");

                // The wait is 15 s rather than 5 s, as the service must first find and open the
                // port.
                Assert.True(waitFor(() => _received.Count == 1, 15000));
                Assert.True(service.IsRunning());
                service.Stop();
            }
        }

        [Fact]
        public void RecoversWhenTheModemBehindThePortIsReplaced()
        {
            string path = newPath();
            SMSService service = newService(path);
            using (PtyModem modem = newModem(path))
            {
                Assert.True(service.Start());
                // Leaving the block disposes this modem, which closes its pseudo-terminal and
                // deletes the link while the service still has it open.
                Thread.Sleep(1000);
            }

            // The new modem at the same path is a different pseudo-terminal, so "still here"
            // arrives only if the service opens the path again.
            using (PtyModem modem = newModem(path))
            {
                modem.Receive("+38640111222", "still here");

                Assert.True(waitFor(() => _received.Count == 1, 15000));
                service.Stop();
            }

            Assert.Equal("still here", _received[0].Message);
        }
    }
}

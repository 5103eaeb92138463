/*
 * Serves a PtyModem at the given path, storing each "<sender> <text>" input line as received and
 * printing each SMS sent.
 */
using System;

namespace GsmModem
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: GsmModem <path of the port, e.g. /tmp/ttyGSM>");
                return 1;
            }
            using (PtyModem modem = new PtyModem(args[0]))
            {
                modem.SmsSent += delegate(string number, string text)
                {
                    Console.WriteLine("SMS sent to " + number + ": " + text);
                };
                Console.WriteLine("Modem on " + args[0] + ". Type \"<sender> <text>\" to store a received SMS; Ctrl-D ends.");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    int space = line.IndexOf(' ');
                    if (space > 0)
                    {
                        modem.Receive(line.Substring(0, space), line.Substring(space + 1));
                        Console.WriteLine("Stored SMS from " + line.Substring(0, space));
                    }
                }
            }
            return 0;
        }
    }
}

/*
 * Runs an SMS gateway on the serial port named by the first argument. Later arguments with a name
 * before '=' become shortcut=command pairs. Any other argument sets the allowed senders, and the
 * last one given wins. Each received SMS is printed. Each console line "<number> <text>" is then
 * sent, until an empty line or the end of input, after which the service is stopped.
 */
using System;
using SMSGateway;

namespace Example
{
    public static class Program
    {
        // Example <port> [allowed senders, default *] [shortcut=command ...]
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: Example <port> [allowed senders] [shortcut=command ...]");
                return 1;
            }
            SMSService service = new SMSService();
            service.PortName = args[0];
            service.BaudRate = 115200;
            service.DebugMode = true;
            // The pattern matches every character outside printable ASCII (space to tilde).
            // ModemTests checks that characters it matches are left out of the text sent.
            service.SMSCharRegex = "[^\\x20-\\x7E]";
            service.SMSShortcutCollection = new SMSShortcutCollection();
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                // A position above 0 requires a name before '=': "on=lamp on" adds shortcut "on"
                // with command "lamp on", while "=x" or "+38640111222" go to the allowed-sender
                // branch.
                if (equals > 0)
                {
                    service.SMSShortcutCollection.Add(new SMSShortcut() { Shortcut = args[i].Substring(0, equals), Command = args[i].Substring(equals + 1) });
                }
                else
                {
                    service.AlowedSender = args[i];
                }
            }
            service.ShortMessageReceivedEvent += delegate(ShortMessage message)
            {
                Console.WriteLine("SMS from " + message.Sender + ": " + message.Message);
            };
            // ModemTests shows Start returning true on a path that does not exist yet, so a true
            // result does not mean a modem was found.
            if (!service.Start())
            {
                return 1;
            }
            Console.WriteLine("Type \"<number> <text>\" to send an SMS; an empty line ends.");
            string line;
            // A null from ReadLine at the end of input ends the loop just as an empty line does.
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
            {
                int space = line.IndexOf(' ');
                // Lines with no space or a leading space are skipped: "+386 hi there" sends "hi
                // there" to "+386".
                if (space > 0)
                {
                    Console.WriteLine(service.SendSMS(line.Substring(0, space), line.Substring(space + 1)) ? "Sent." : "Not sent.");
                }
            }
            service.Stop();
            return 0;
        }
    }
}

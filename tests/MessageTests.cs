/*
 * Checks, without any port or modem, how SMSService parses an AT+CMGL text-mode listing, how
 * ShortMessage picks out words, and that SendSMS fails on a service that was never started.
 */
using SMSGateway;
using Xunit;

namespace SMSGateway.Tests
{
    public class MessageTests
    {
        [Fact]
        public void ParsesEachMessageOfATextModeListing()
        {
            // The two entries differ in status and alphabet field. The trailing blank line and OK
            // must yield no third message.
            string listing = "\r\n+CMGL: 1,\"REC UNREAD\",\"+38640111222\",,\"26/12/13,10:00:00+04\"\r\nLamp on\r\n"
                + "+CMGL: 7,\"REC READ\",\"+38640333444\",\"Ann\",\"26/12/13,10:05:30+04\"\r\nHello, world\r\n\r\nOK\r\n";

            ShortMessageCollection messages = new SMSService().parseMessages(listing);

            Assert.Equal(2, messages.Count);
            Assert.Equal(1, messages[0].Index);
            Assert.Equal("REC UNREAD", messages[0].Status);
            Assert.Equal("+38640111222", messages[0].Sender);
            // An empty field between two commas gives an empty string, while a filled one keeps
            // its quotes, as the second message shows.
            Assert.Equal("", messages[0].Alphabet);
            Assert.Equal("26/12/13,10:00:00+04", messages[0].Sent);
            Assert.Equal("Lamp on", messages[0].Message);
            Assert.Equal(7, messages[1].Index);
            Assert.Equal("REC READ", messages[1].Status);
            Assert.Equal("+38640333444", messages[1].Sender);
            Assert.Equal("\"Ann\"", messages[1].Alphabet);
            Assert.Equal("26/12/13,10:05:30+04", messages[1].Sent);
            Assert.Equal("Hello, world", messages[1].Message);
        }

        [Fact]
        public void GivesTheWordsOfAMessageAndEmptyPastTheLast()
        {
            // For index 2 to be "on", the double space must yield no empty word; split on single
            // spaces, index 2 would be "2".
            ShortMessage message = new ShortMessage() { Message = "lamp  2 on" };

            Assert.Equal("lamp", message.getMessageLevel(0));
            Assert.Equal("on", message.getMessageLevel(2));
            Assert.Equal(string.Empty, message.getMessageLevel(3));
        }

        [Fact]
        public void SendSMSOnAServiceNeverStartedReturnsFalse()
        {
            SMSService service = new SMSService();
            // The text holds no '#', so the pattern leaves it unchanged, and false can come only
            // from the service not having started.
            service.SMSCharRegex = "#";

            Assert.False(service.SendSMS("+38640111222", "Lamp is on"));
        }
    }
}

/*
 * Holds one message parsed from the modem and splits its text into space-separated words that can
 * be read by position.
 */
using System;
using System.Collections.Generic;

namespace SMSGateway
{
    public class ShortMessage
    {
        private string message;
        private string[] messageSplit;
        public int Index { get; set; }
        public string Status { get; set; }
        public string Sender { get; set; }
        public string Alphabet { get; set; }
        public string Sent { get; set; }
        public string Response { get; set; }
        public string Message
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
                // Splitting drops empty entries, so "light  on" yields the words "light" and "on".
                messageSplit = message.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// Returns the word at the zero-based position, or an empty string past the end. With
        /// "light on", level 1 gives "on" and level 2 gives "". Message must be set first.
        /// </summary>
        public string getMessageLevel(int level)
        {
            if (messageSplit.Length <= level)
            {
                return string.Empty;
            }
            else
            {
                return messageSplit[level];
            }
        }
    }

    public class ShortMessageCollection : List<ShortMessage>
    {
    }
}

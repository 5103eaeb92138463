/*
 * Serializable pairs of shortcut text and the command that replaces matching incoming messages.
 */
using System;
using System.Collections.Generic;

namespace SMSGateway
{
    [Serializable]
    public class SMSShortcut
    {
        public string Shortcut { get; set; }
        public string Command { get; set; }
    }

    [Serializable]
    public class SMSShortcutCollection : List<SMSShortcut>
    {
    }
}

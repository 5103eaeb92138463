/*
 * Drives a GSM modem on a serial port with text-mode AT commands. A background thread repeatedly
 * lists the messages stored on the SIM, deletes them, swaps shortcut text for commands, filters by
 * sender and raises ShortMessageReceivedEvent. SendSMS shares the same port with that thread, and
 * the two take turns through the _state value, which is changed under _lockState. Set PortName,
 * BaudRate and SMSCharRegex before Start or SendSMS. SMSShortcutCollection must be non-null before
 * messages from an allowed sender arrive.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;
using SystemLogger;

namespace SMSGateway
{
    public class SMSService
    {

        /// <summary>
        /// Turn-taking states for the modem: the worker claims it by moving idle to readingSms, and
        /// a sender by moving idle to sendingSMS. An error waits for the worker to reconnect.
        /// </summary>
        private enum modemState 
        { 
            portNotInitialized,
            idle,
            sendingSMS,
            internalError,
            readingSms
        }
        /// <summary>
        /// Raised synchronously on the worker thread, only for allowed senders, after any shortcut
        /// replacement.
        /// </summary>
        public event Action<ShortMessage> ShortMessageReceivedEvent;
        /// <summary>
        /// Searched in order with a case-insensitive match on the trimmed message text; the first
        /// match replaces the text with its Command.
        /// </summary>
        public SMSShortcutCollection SMSShortcutCollection { get; set; }
        private SerialPort _serialPort;
        private Thread _workerTask;
        private modemState _state;
        /// <summary>
        /// All transitions of _state happen under this lock. Several wait loops read _state without
        /// it and then re-check inside the lock before claiming.
        /// </summary>
        private object _lockState = new object();
        /// <summary>
        /// Gathers the decoded reply text across reads in executeCommand. Callers clear it before
        /// each command, so the OK check sees only the current reply.
        /// </summary>
        private string _recBuffer;
        /// <summary>
        /// Start time for the single shared command timeout, reset by startTimer.
        /// </summary>
        private DateTime _timer;
        /// <summary>
        /// The worker loop runs while this is true; Stop clears it.
        /// </summary>
        private bool _running;

        private string _portName;
        public string PortName 
        {
            get
            {
                return _portName;
            }
            set
            {
                // While running, the service restarts on the new port. If Start throws, _running
                // stays false, because Stop cleared it and Start only sets it after open succeeds.
                // In that case the old port is restored and started again.
                if (_running)
                {
                    string oldPort = _portName;
                    Stop();
                    _portName = value;
                    Start();
                    if (!_running)
                    {
                        _portName = oldPort;
                        Start();
                    }
                    else
                    {
                        _portName = value;
                    }
                }
                else
                {
                    _portName = value;
                }
            }
        }
        /// <summary>
        /// The value is only applied when open runs, so a change while running takes effect at the
        /// next reconnect or Start.
        /// </summary>
        private int _baudRate;
        public int BaudRate
        {
            get
            {
                return _baudRate;
            }
            set
            {
                _baudRate = value;
            }
        }

        /// <summary>
        /// A comma-separated list of sender strings. A blank value or "*" (the default) accepts
        /// everyone; see checkSender.
        /// </summary>
        public string AlowedSender { get; set; }
        public bool DebugMode { get; set; }
        /// <summary>
        /// A pattern whose matches are removed from outgoing text before sending.
        /// </summary>
        public string SMSCharRegex { get; set; }
        public SMSService()
        {
            AlowedSender = "*";
            _recBuffer = string.Empty;
            startTimer();
            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }
        }

        /// <summary>
        /// State is reset first so the worker cannot act while the port is reopened. On an
        /// exception the method logs, drops the port and returns false, and _running is not set.
        /// </summary>
        public bool Start()
        {
            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }
            bool result = false;
            try
            {
                if (_running)
                {
                    Stop();
                }


                open();
                _running = true;
                _workerTask = new Thread(workerThread);
                lock (_lockState)
                {
                    // Set to idle before the thread starts so that its first pass runs a poll
                    // cycle instead of skipping as portNotInitialized.
                    _state = modemState.idle;
                }
                _workerTask.Start();
                result = true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteToLog(new LogEntry()
                {
                    Domain = "EasyIoTSMSInterface",
                    Level = Logger.LogLevel.Error,
                    Description = "Start:" + e.Message + ", " + e.StackTrace
                });


                _serialPort = null;
            }

            return result;
        }

        public bool IsRunning()
        {
            return _running && _serialPort != null;
        }
        /// <summary>
        /// Clears _running, then polls the worker up to 20 times at 50 ms (about 1 s). After that
        /// it joins and waits for as long as needed, unless Stop is running on the worker itself,
        /// where a join could never return. Exceptions while waiting are ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                _running = false;
                int i = 0;
                while (_workerTask != null && i < 20 && _workerTask.IsAlive)
                {
                    i++;
                    Thread.Sleep(50);
                }
                if (_workerTask.IsAlive && _workerTask != Thread.CurrentThread)
                {
                    _workerTask.Join();
                }
            }
            catch
            {
            }
            // The port is closed only after the wait above, and the state returns to
            // portNotInitialized.
            _workerTask = null;
            close();
            lock (_lockState)
            {
                _state = modemState.portNotInitialized;
            }
        }

        /// <summary>
        /// Any existing port is closed first. On a non-Windows platform the port name must be an
        /// existing device file. If it is not, _serialPort stays null and no exception is raised,
        /// so later commands simply fail.
        /// </summary>
        private void open()
        {
            if (_serialPort != null)
            {
                close();
            }
            bool valid = true;

            // Platform names such as Win32NT start with "Win"; any other platform takes the file
            // check.
            if (!Environment.OSVersion.Platform.ToString().StartsWith("Win"))
            {
                valid = valid && File.Exists(_portName);
            }
            if (valid)
            {
                _serialPort = new SerialPort();
                _serialPort.PortName = _portName;
                _serialPort.BaudRate = _baudRate;
                _recBuffer = string.Empty;
                // Read and write timeouts of 300 ms each.
                _serialPort.ReadTimeout = 300;
                _serialPort.WriteTimeout = 300;
                // A single-byte encoding, the same one executeCommand uses to decode replies, so
                // every received byte becomes exactly one char.
                _serialPort.Encoding = Encoding.GetEncoding("iso-8859-1");
                if (!_serialPort.IsOpen)
                {
                    _serialPort.Open();
                }
            }

        }

        /// <summary>
        /// The field is set to null even when Close or Dispose throws; the exception still reaches
        /// the caller.
        /// </summary>
        private void close()
        {
            try
            {
                if (_serialPort != null)
                {
                    _serialPort.Close();
                    _serialPort.Dispose();
                }
            }
            finally
            {
                _serialPort = null;
            }
        }

        /// <summary>
        /// Each pass looks at the state. idle runs one full poll cycle, internalError reconnects
        /// and portNotInitialized does nothing. Every pass ends with a 500 ms pause. The invariant
        /// culture keeps formatting on this thread independent of the machine locale.
        /// </summary>
        private void workerThread()
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

            while (_running)
            {

                try
                {
                    switch (_state)
                    {
                        case modemState.idle:
                            {
                                // Claims the modem by moving idle to readingSms under the lock.
                                // While a send holds it the loop sleeps 50 ms, still inside the
                                // lock, and tries again. The break leaves only this wait loop on
                                // an error state.
                                while (_state != modemState.readingSms)
                                {
                                    lock (_lockState)
                                    {
                                        if (_state == modemState.idle)
                                        {
                                            _state = modemState.readingSms;
                                        }
                                        if (_state == modemState.internalError ||
                                            _state == modemState.portNotInitialized)
                                        {
                                            break;
                                        }
                                        else
                                        {

                                            Thread.Sleep(50);
                                        }
                                    }
                                }

                                // The returned bytes are discarded, so input left waiting is not
                                // counted as part of the reply to the next command.
                                readData();
                                _recBuffer = string.Empty;
                                bool validResult = false;
                                // The commands run in order: AT checks the modem, AT+CMGF=1
                                // selects text mode, AT+CPMS="SM" selects SIM storage and
                                // AT+CMGL="ALL" lists every stored message, with 5000 ms allowed
                                // for a long list. Any failed step sets internalError. The log
                                // text names the step: 4 for AT, 3 for CMGF, 2 for CPMS and 1 for
                                // CMGL.
                                if (executeCommand("AT", 500))
                                {
                                    // These checks let Stop end the cycle between commands. The
                                    // break leaves the switch, and Stop then resets the state
                                    // itself.
                                    if (!_running)
                                        break;
                                    _recBuffer = string.Empty;
                                    if (executeCommand("AT+CMGF=1", 500))
                                    {
                                        if (!_running)
                                            break;
                                        _recBuffer = string.Empty;
                                        if (executeCommand("AT+CPMS=\"SM\"", 500))
                                        {
                                            if (!_running)
                                                break;
                                            _recBuffer = string.Empty;
                                            if (executeCommand("AT+CMGL=\"ALL\"", 5000))
                                            {
                                                if (!_running)
                                                    break;
                                                validResult = true;
                                                // _recBuffer still holds the whole CMGL reply at
                                                // this point.
                                                ShortMessageCollection messages = parseMessages(_recBuffer);
                                                _recBuffer = string.Empty;

                                                // Every listed message is deleted by its storage
                                                // index before any is dispatched, so the next cycle
                                                // will not list them again. A failed delete is not
                                                // treated as an error.
                                                foreach (ShortMessage message in messages)
                                                {
                                                    if (executeCommand("AT+CMGD=" + message.Index, 5000))
                                                    {
                                                        _recBuffer = string.Empty;
                                                    }
                                                }
                                                foreach (ShortMessage message in messages)
                                                {
                                                    if (DebugMode)
                                                    {
                                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Info, Description = "Received SMS, sender:" + message.Sender + ", message:" + message.Message });
                                                    }
                                                    // A message is only dispatched if its sender passes
                                                    // checkSender; the rest are only logged in
                                                    // DebugMode.
                                                    if (checkSender(message.Sender))
                                                    {
                                                        foreach (SMSShortcut shortcut in SMSShortcutCollection)
                                                        {
                                                            // The trimmed message is compared
                                                            // case-insensitively. For example, " Light On "
                                                            // matches a shortcut "light on" and is replaced by
                                                            // that shortcut's Command.
                                                            if (shortcut.Shortcut.ToLower().Equals(message.Message.ToLower().Trim()))
                                                            {
                                                                if (DebugMode)
                                                                {
                                                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Info, Description = "Replace shortcut:" + shortcut.Shortcut + "->" + shortcut.Command });
                                                                }
                                                                message.Message = shortcut.Command;
                                                                break;
                                                            }
                                                        }
                                                        // Handlers run while the state is still readingSms,
                                                        // because it returns to idle only after every
                                                        // message in the batch is processed.
                                                        if (ShortMessageReceivedEvent != null)
                                                        {
                                                            ShortMessageReceivedEvent(message);
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (DebugMode)
                                                        {
                                                            Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Info, Description = "Invalid sender:" + message.Sender });
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                lock (_lockState)
                                                {
                                                    _state = modemState.internalError;
                                                }
                                                if (DebugMode)
                                                {
                                                    Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Internal error1." });
                                                }
                                            }
                                        }
                                        else
                                        {
                                            lock (_lockState)
                                            {
                                                _state = modemState.internalError;
                                            }
                                            if (DebugMode)
                                            {
                                                Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Internal error2." });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        lock (_lockState)
                                        {
                                            _state = modemState.internalError;
                                        }
                                        if (DebugMode)
                                        {
                                            Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Internal error3." });
                                        }
                                    }
                                }
                                else
                                {
                                    lock (_lockState)
                                    {
                                        _state = modemState.internalError;
                                    }
                                    if (DebugMode)
                                    {
                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Internal error4." });
                                    }
                                }
                                // Only a cycle that reached the listing step returns to idle.
                                // Earlier failures leave internalError so the next pass
                                // reconnects.
                                if (validResult)
                                {
                                    lock (_lockState)
                                    {
                                        _state = modemState.idle;
                                    }
                                }
                                break;
                            }
                        // Recovery waits 2 s, closes, waits 3 s and reopens the port, then marks
                        // it idle for the next poll. If open throws, the state stays internalError
                        // and recovery is repeated on a later pass.
                        case modemState.internalError:
                            {
                                if (_running)
                                {
                                    if (DebugMode)
                                    {
                                        Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Internal error." });
                                    }
                                    Thread.Sleep(2000);
                                    close();
                                    Thread.Sleep(3000);
                                    open();
                                    lock (_lockState)
                                    {
                                        _state = modemState.idle;
                                    }
                                }
                                break;
                            }
                        // Nothing to do until Start sets idle.
                        case modemState.portNotInitialized:
                            {
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    // An exception is only logged and turned into internalError when a port object
                    // exists. Without a port it is swallowed, and the loop keeps polling.
                    if (_serialPort != null)
                    {
                        lock (_lockState)
                        {
                            _state = modemState.internalError;
                        }
                        Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Error thread:" + e.Message + ", " + e.StackTrace });
                    }
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Each match is one entry: the index, the quoted status, the quoted sender, an unquoted
        /// field that may be empty, a quoted last field, and then the text line. Only the first
        /// line of a message text is captured because . does not match a line feed. Text that does
        /// not match the pattern is skipped.
        /// </summary>
        public ShortMessageCollection parseMessages(string input)
        {
            ShortMessageCollection messages = new ShortMessageCollection();
            // Look for +CMGL
            Regex cmglRegex = new Regex(@"\+CMGL: (\d+),""(.+)"",""(.+)"",(.*),""(.+)""\r\n(.+)\r\n");
            for (Match m = cmglRegex.Match(input); m.Success; m = m.NextMatch())
            {
                ShortMessage sms = new ShortMessage();
                // Parse Index
                sms.Index = int.Parse(m.Groups[1].Value);
                // Parse Status
                sms.Status = m.Groups[2].Value;
                // Parse Sender
                sms.Sender = m.Groups[3].Value;
                // Parse Alphabet
                sms.Alphabet = m.Groups[4].Value;
                // Parse Sent
                sms.Sent = m.Groups[5].Value;
                // Parse Message
                sms.Message = m.Groups[6].Value;

                messages.Add(sms);
            }
            return messages;
        }

        /// <summary>
        /// One timer is shared by every command, so only one command can be timed at a time.
        /// </summary>
        private void startTimer()
        {
            _timer = DateTime.Now;
        }
        /// <summary>
        /// True once more than timeout milliseconds have passed since startTimer. It uses
        /// DateTime.Now, so a change of the system clock changes the measured time.
        /// </summary>
        private bool isTimeout(int timeout)
        {
            return timerMilliseconds() > timeout;
        }
        private double timerMilliseconds()
        {
            return (DateTime.Now - _timer).TotalMilliseconds;
        }
        /// <summary>
        /// Reads exactly the number of bytes reported as available at the moment of the call. It
        /// loops because Read can return fewer bytes than requested. With no port or no data it
        /// returns an empty array. On an exception it logs in DebugMode and returns the array
        /// allocated so far.
        /// </summary>
        private byte[] readData()
        {
            int toRead = 0;
            byte[] recvData = new byte[0];
            try
            {
                if (_serialPort != null)
                {

                    toRead = _serialPort.BytesToRead;
                    recvData = new byte[toRead];
                    if (toRead > 0)
                    {
                        int offset = 0;
                        int read;
                        do
                        {
                            read = _serialPort.Read(recvData, offset, toRead - offset);
                            offset += read;
                        } while (offset < toRead);
                    }
                }
            }
            catch (Exception ex)
            {
                if (DebugMode)
                {
                    Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "Error readData:" + ex.Message + ", " + ex.StackTrace });
                }
            }
            return recvData;
        }
        /// <summary>
        /// Writes the command followed by a carriage return. It then drains all available bytes
        /// into _recBuffer every 50 ms until the reply holds "\r\nOK\r\n" or the "\r\n&gt; " prompt
        /// that AT+CMGS sends. It returns false on timeout or exception. An ERROR reply is not
        /// recognized, so it waits the full timeout; for AT with 500 ms that is about ten polls.
        /// </summary>
        private bool executeCommand(string command, int respondTimeout)
        {
            bool result = false;
            try
            {
                if (_serialPort != null)
                {
                    _serialPort.Write(command + "\r");
                    startTimer();
                    while (!isTimeout(respondTimeout))
                    {
                        byte[] recvData = new byte[0];
                        // The inner loop keeps reading until a read returns nothing, so a reply
                        // that arrives in pieces is gathered in one poll.
                        do
                        {
                            recvData = readData();
                            _recBuffer += Encoding.GetEncoding("iso-8859-1").GetString(recvData);
                        }
                        while (recvData.Length > 0);
                        // The buffer is not cleared here. A stale OK left from an earlier command
                        // would make this command succeed at once, which is why callers clear
                        // _recBuffer before each call.
                        if (_recBuffer.Contains("\r\nOK\r\n") || _recBuffer.Contains("\r\n> "))
                        {

                            result = true;
                            break;
                        }

                        Thread.Sleep(50);
                    }
                }
            }
            catch (Exception e)
            {


                Logger.Instance.WriteToLog(new LogEntry()
                {
                    Domain = "EasyIoTSMSInterface",
                    Level = Logger.LogLevel.Error,
                    Description = "executeCommand:" + e.Message + ", " + e.StackTrace
                });
            }

            return result;
        }

        /// <summary>
        /// Waits for any running send to finish, then claims the modem by moving idle to sendingSMS
        /// under the lock. It returns false at once when there is no port or when the state is an
        /// error or not initialized. While the worker holds readingSms it polls every 50 ms. The
        /// actual send and the release of the state happen in SendSMSInternal.
        /// </summary>
        public bool SendSMS(string phoneNo, string message)
        {
            if (_serialPort != null)
            {
                while (_state == modemState.sendingSMS)
                {
                    Thread.Sleep(50);
                }
                bool acquired = false;
                while (!acquired)
                {
                    if (_state == modemState.internalError || _state == modemState.portNotInitialized)
                    {
                        return false;
                    }
                    else
                    {

                        if (_state == modemState.sendingSMS)
                        {
                            // Another sender claimed the modem between the checks, so wait longer
                            // before trying again.
                            Thread.Sleep(5000);
                        }
                        else if (_state == modemState.idle)
                        {
                            lock (_lockState)
                            {
                                // Re-checked under the lock because the worker may have claimed
                                // the modem since the unlocked read.
                                if (_state == modemState.idle)
                                {
                                    _state = modemState.sendingSMS;
                                    acquired = true;
                                }
                                else
                                {
                                    Thread.Sleep(50);
                                }
                            }
                        }
                        else
                        {
                            Thread.Sleep(50);
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            return SendSMSInternal(phoneNo, message);
        }

        /// <summary>
        /// Does not claim the modem itself; it expects the caller to hold sendingSMS. On success it
        /// releases the state to idle and on a failed command it sets internalError. It returns
        /// false, with the state unchanged, when there is no port or when an exception is logged.
        /// </summary>
        public bool SendSMSInternal(string phoneNo, string message)
        {
            // For example, with SMSCharRegex "[^A-Za-z0-9 ]" the text "Hi!" is sent as "Hi".
            message = Regex.Replace(message, SMSCharRegex, string.Empty);
            bool result = false;
            if (DebugMode)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Info, Description = "Send SMS, phoneNo:" + phoneNo + ", message:" + message });
            }
            try
            {
                if (_serialPort != null)
                {
                    readData();
                    _recBuffer = string.Empty;
                    if (executeCommand("AT", 500))
                    {
                        _recBuffer = string.Empty;
                        if (executeCommand("AT+CMGF=1", 500))
                        {
                            _recBuffer = string.Empty;
                            // AT+CMGS reports success through the "> " prompt, which asks for the
                            // message text.
                            if (executeCommand("AT+CMGS=\"" + phoneNo + "\"", 500))
                            {
                                _recBuffer = string.Empty;
                                // Character 26 (Ctrl-Z) ends the text and makes the modem send it;
                                // 3000 ms is allowed for the final OK.
                                if (executeCommand(message + (char)26, 3000))
                                {
                                    result = true;
                                    lock (_lockState)
                                    {
                                        _state = modemState.idle;
                                    }
                                }
                                else
                                {
                                    lock (_lockState)
                                    {
                                        _state = modemState.internalError;
                                    }
                                }
                                _recBuffer = string.Empty;
                            }
                            else
                            {
                                lock (_lockState)
                                {
                                    _state = modemState.internalError;
                                }
                            }
                        }
                        else
                        {
                            lock (_lockState)
                            {
                                _state = modemState.internalError;
                            }
                        }
                    }
                    else
                    {
                        lock (_lockState)
                        {
                            _state = modemState.internalError;
                        }
                    }
                }
                else
                {
                    if (DebugMode)
                    {
                        Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Info, Description = "Send SMS, Port not open." });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteToLog(new LogEntry() { Domain = "EasyIoTSMSInterface", Level = Logger.LogLevel.Error, Description = "SendSMS:" + ex.Message + ", " + ex.StackTrace });
            }

            return result;
        }

        /// <summary>
        /// A blank list or a "*" anywhere in it accepts every sender. Otherwise list entries are
        /// trimmed and compared exactly, without trimming the sender. For example, "100, 200"
        /// accepts "200" but not " 200".
        /// </summary>
        private bool checkSender(string sender)
        {
            bool result = false;
            if (AlowedSender.Trim() == string.Empty || AlowedSender.Trim() == "*")
            {
                result = true;
            }
            else
            {
                string[] allAlowedSenders = AlowedSender.Split(',');
                foreach (string alowedSender in allAlowedSenders)
                {
                    if (alowedSender.Trim() == "*")
                    {
                        result = true;
                        break;
                    }
                    else if (alowedSender.Trim() == sender)
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

    }
}

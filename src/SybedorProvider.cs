/*
 * Runs a request-and-response protocol with a device over a serial port, with the frames built and
 * parsed by SybedorCommand. Most operations first run an initialize handshake through Start, in
 * offline or online form depending on Mode. They then send a synchronization frame and a command
 * frame, read a reply that ends a fixed number of bytes after the block end sign, check its CRC
 * and send Confirmation and Dispose. Failed attempts go through PreRetry, which counts them in the
 * shared RetryCount or StartRetryCount fields, throws at a configured limit and otherwise waits.
 * Failed operations close the port, and the next Start reopens it. Retry limits, timeouts, port
 * settings and logging all come from a Communic.cfg file found next to the executable.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;

namespace Belrovik.Sybedor.Communication
{
    public class SybedorProvider
    {
        #region fields

        #region private

        /// <summary>
        /// Chooses between the online and offline initialize handshakes in Start, and which retry
        /// limit PreRetry applies.
        /// </summary>
        private CommunicationMode mode;
        /// <summary>
        /// Null until a handshake or TestDevice parses it from an Initialize response; DeleteItem
        /// and TRead compare incoming blocks against it to spot a repeated initialize reply.
        /// </summary>
        private string deviceSerialNumber;
        /// <summary>
        /// Holds the parsed data of the last accepted online initialize response, refreshed by
        /// StartOnline and StartOnlineAfterRelease.
        /// </summary>
        private string onlineResponseData = "";
        private string DeviceID = "";

        private SerialPortProvider Port;
        private SybedorCommand Command;
        private Configuration Config;

        /// <summary>
        /// Retry ceilings read from the configuration; PreRetry throws when a counter reaches the
        /// one that matches the current mode.
        /// </summary>
        private int MaxRetryCountOffline;
        private int MaxRetryCountOnline;
        private int RetryWaitTime;

        /// <summary>
        /// Counts failed initialize handshakes separately from RetryCount, so handshake retries do
        /// not use up the retries of the command that triggered them.
        /// </summary>
        private int StartRetryCount;
        /// <summary>
        /// Counts failed command attempts; every public operation resets it to zero on success and
        /// on failure so the next call starts fresh.
        /// </summary>
        private int RetryCount;

        /// <summary>
        /// The four timeouts are loaded only inside OpenPort, so they stay zero until a port has
        /// been opened; Port.ReadTimeout is switched between them and always restored to
        /// ReadTimeout afterwards.
        /// </summary>
        private int PrintReadTimeout;
        private int InteractiveReadTimeout;
        private int ReadTimeout;
        private int LongResponseReadTimeout;

        /// <summary>
        /// Cleared after the first LoadJournal call, so only that first call on an instance waits
        /// with InteractiveReadTimeout for the first byte.
        /// </summary>
        private bool UseInteractiveReadTimeout = true;

        /// <summary>
        /// Upper bound on the number of single-byte reads LoadJournal performs in one call.
        /// </summary>
        private int JournalBufferSize = 256;

        /// <summary>
        /// Makes StartOffline send PreInitialize only on the first offline handshake of this
        /// instance.
        /// </summary>
        private bool FirstStart = true;
        /// <summary>
        /// When set, StartOffline rejects an online-style initialize reply and retries instead of
        /// accepting it.
        /// </summary>
        private bool OldTypeDevice;
        private bool LoggingEnabled;
        private bool FileNameDateExtended;
        private string LogFilePath = "";
        /// <summary>
        /// Starting point for the elapsed-time figure printed in each log entry; WriteLog moves it
        /// forward on every entry.
        /// </summary>
        private DateTime PreviousLogTime = DateTime.Now;

        #endregion

        #region internal

        internal const byte ETB = 23;
        /// <summary>
        /// SybedorReaderRead stops reading blocks when this byte is second to last in a received
        /// block.
        /// </summary>
        internal const byte ETX = 3;

        #endregion

        #endregion

        #region constructor/destructor

        #region public constructor

        /// <summary>
        /// Builds the provider from the device entry in the configuration: it loads retry limits
        /// and logging, creates the command builder, looks up the device's EcrType to read its
        /// OldType flag, and opens the port named in the device entry.
        /// </summary>
        public SybedorProvider(string deviceID)
        {
            DeviceID = deviceID;

            try
            {
                // Takes the full path of the running executable and swaps its module name for
                // Communic.cfg, so the configuration is read from the executable's own folder.
                Config = new Configuration(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Replace(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            }
            catch (ApplicationException ex)
            {
                // Configuration load failures are rethrown as SybedorException with code 10.
                throw SybedorException.Throw(ex, "10");
            }


            MaxRetryCountOffline = Config.GetSettingInt("Communication/@MaxRetryCountOffline");
            MaxRetryCountOnline = Config.GetSettingInt("Communication/@MaxRetryCountOnline");
            RetryWaitTime = Config.GetSettingInt("Communication/@RetryWaitTime");

            LoadLoggingConfig();

            Command = new SybedorCommand(DeviceID);

            string ecrType = Config.GetSetting("Devices/Device[@ID=\"" + deviceID + "\"]/@EcrType");
            // The EcrType string is inserted into the lookup path as an index, so the device type
            // is chosen by its position in the DeviceTypes list.
            OldTypeDevice = Config.GetBoolean("Settings/DeviceTypes/DeviceType[" + ecrType + "]/@OldType", true);

            // OpenPort also loads the read timeouts, so it must run before any read.
            OpenPort();
        }

        /// <summary>
        /// Builds the provider from explicit values instead of a device entry: the port is opened
        /// with the given name and baud rate and the fixed 8 data bits, no parity and one stop bit.
        /// </summary>
        public SybedorProvider(string ecrNumber, string ecrType, string portName, int baudRate)
        {
            try
            {
                Config = new Configuration(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName.Replace(System.Diagnostics.Process.GetCurrentProcess().MainModule.ModuleName, "Communic.cfg"));
            }
            catch (ApplicationException ex)
            {
                throw SybedorException.Throw(ex, "10");
            }

            MaxRetryCountOffline = Config.GetSettingInt("Communication/@MaxRetryCountOffline");
            MaxRetryCountOnline = Config.GetSettingInt("Communication/@MaxRetryCountOnline");
            RetryWaitTime = Config.GetSettingInt("Communication/@RetryWaitTime");

            LoadLoggingConfig();

            Command = new SybedorCommand(ecrNumber, ecrType);

            OldTypeDevice = Config.GetBoolean("Settings/DeviceTypes/DeviceType[" + ecrType + "]/@OldType", true);

            OpenPort(portName, baudRate);
        }

        #endregion

        #region destructor

        /// <summary>
        /// Only closes the port; the configuration and counters stay as they are.
        /// </summary>
        public void Dispose()
        {
            ClosePort();
        }

        #endregion

        #endregion

        #region properties

        public CommunicationMode Mode
        {
            get { return mode; }
            set { mode = value; }
        }

        /// <summary>
        /// Reads the serial number lazily: on first access it runs a full handshake through Start,
        /// which stores the number, then sends Dispose to end the session. A failed handshake
        /// closes the port before rethrowing, and RetryCount is reset either way.
        /// </summary>
        public string DeviceSerialNumber
        {
            get
            {
                if (deviceSerialNumber == null)
                {
                    try
                    {
                        Start();

                        WriteCommand(Command.Dispose);
                    }
                    catch (ApplicationException ex)
                    {
                        ClosePort();
                        throw ex;
                    }
                    finally
                    {
                        RetryCount = 0;
                    }
                }

                return deviceSerialNumber;
            }
        }

        public string OnlineResponseData
        {
            get { return onlineResponseData; }
        }

        #endregion

        #region public methods

        #region read/write methods

        /// <summary>
        /// Reads one item and turns the raw reply into its text form through the command builder.
        /// </summary>
        public string ReadItemData(string commandID, int itemIndex)
        {
            return Command.GetData(commandID, itemIndex, ReadItem(commandID, itemIndex));
        }

        /// <summary>
        /// Reads one item. Each attempt runs the handshake, then sends synchronization and the read
        /// command. A negative acknowledge resends the command without a new handshake and without
        /// sending Dispose; a bad CRC or a timeout sends Dispose through PreRetry and starts the
        /// next attempt with a fresh handshake. A valid reply is confirmed and disposed. If it
        /// carries the End or Done sign, an exception with Data Cause set to EndCode or DoneCode is
        /// thrown, and TReadItem checks for those two values.
        /// </summary>
        private byte[] ReadItem(string commandID, int itemIndex)
        {
            try
            {
                bool repeat = true;
                bool withStart = true;
                while (repeat)
                {
                    if (withStart)
                    {
                        Start();
                    }
                    withStart = true;

                    WriteCommand(Command.Synchronization);
                    WriteCommand(Command.ReadItem(commandID, itemIndex));

                    try
                    {
                        byte[] readBuffer = ReadResponse();

                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            // Skipping the handshake keeps the device session open; the device
                            // only asked for the command again.
                            withStart = false;
                            continue;
                        }

                        if (Command.CheckCRC(readBuffer))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            repeat = false;
                            // RetryCount is cleared before the End and Done checks, so those
                            // exceptions leave the counter at zero.
                            RetryCount = 0;

                            if (readBuffer[Command.EndSignIndex] == Command.EndSign)
                            {
                                ApplicationException ex = new ApplicationException("Reading command failed. Device responsed with End code. Command: " + commandID + " ItemIndex: " + itemIndex);
                                ex.Data.Add("Cause", "EndCode");
                                throw ex;
                            }
                            if (readBuffer[Command.DoneSignIndex] == Command.DoneSign)
                            {
                                ApplicationException ex = new ApplicationException("Reading command finished. Device responsed with done code. Command: " + commandID + " ItemIndex: " + itemIndex);
                                ex.Data.Add("Cause", "DoneCode");
                                throw ex;
                            }

                            // Validates the reply against what this command and index should
                            // return before handing it back.
                            Command.CheckReadData(commandID, itemIndex, readBuffer);

                            return readBuffer;
                        }
                        else
                        {
                            PreRetry(ref RetryCount);
                        }
                    }
                    catch (TimeoutException)
                    {
                        PreRetry(ref RetryCount);
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                // Any failure ends the session: the counter is reset and the port closed, and the
                // next call reopens it through Start.
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Writes one item and reports the device's verdict: true when the confirmed reply carries
        /// the Done sign and false when it carries the End sign. A valid reply with neither sign
        /// counts as a failed attempt and is retried, the same as a bad CRC or a timeout. The data
        /// is checked and converted once, before the loop, so every retry sends the same bytes.
        /// </summary>
        public bool WriteItem(string commandID, int itemIndex, string data)
        {
            try
            {
                bool repeat = true;
                bool withStart = true;

                string ecrData = Command.CheckWriteData(commandID, data);

                while (repeat)
                {
                    if (withStart)
                    {
                        Start();
                    }
                    withStart = true;

                    WriteCommand(Command.Synchronization);
                    WriteCommand(Command.WriteItem(commandID, itemIndex, ecrData));

                    try
                    {
                        byte[] readBuffer = ReadResponse();

                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            withStart = false;
                            continue;
                        }

                        if (Command.CheckCRC(readBuffer))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            if (readBuffer[Command.DoneSignIndex] == Command.DoneSign)
                            {
                                repeat = false;
                                RetryCount = 0;
                                return true;
                            }
                            else if (readBuffer[Command.EndSignIndex] == Command.EndSign)
                            {
                                repeat = false;
                                RetryCount = 0;
                                return false;
                            }

                            // A reply with a good CRC but neither Done nor End is retried like a
                            // corrupt one.
                            PreRetry(ref RetryCount);
                        }
                        else
                        {
                            PreRetry(ref RetryCount);
                        }
                    }
                    catch (TimeoutException)
                    {
                        PreRetry(ref RetryCount);
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Deletes an item by sending the read command for it while the long-response timeout is
        /// active. After the first handshake the device may answer with an initialize block that
        /// repeats the known serial number; that block is confirmed and disposed and the session is
        /// rebuilt through DeleteStartOffline instead of being treated as the command's reply.
        /// </summary>
        public bool DeleteItem(string commandID, int itemIndex)
        {
            try
            {
                Start();

                bool repeat = true;
                bool withStart = false;

                while (repeat)
                {
                    byte [] startBuffer = null;
                    if (withStart)
                    {
                        // DeleteStartOffline returns either an empty array, in which case the
                        // command is sent again, or a block that is used directly as the reply.
                        startBuffer = DeleteStartOffline();                        
                    }

                    withStart = false;

                    if ((startBuffer == null) || (startBuffer.Length == 0))
                    {
                        WriteCommand(Command.Synchronization);
                        // Raised only around the read command and set back right after the reply
                        // or in the timeout handler, so other reads keep the normal timeout.
                        Port.ReadTimeout = LongResponseReadTimeout;
                        WriteCommand(Command.ReadItem(commandID, itemIndex));
                    }

                    try
                    {
                        byte[] readBuffer = null; 
                        if ((startBuffer == null) || (startBuffer.Length == 0))
                        {
                            readBuffer = ReadResponse();
                            Port.ReadTimeout = ReadTimeout;
                        } 
                        else
                        {
                            readBuffer = startBuffer;
                        }

                        try
                        {
                            // GetSerialNumber is tried on every reply, and exceptions are
                            // swallowed because most replies are not initialize blocks and cannot
                            // be parsed as one.
                            if (deviceSerialNumber == Command.GetSerialNumber("Initialize", readBuffer))
                            {
                                WriteCommand(Command.Confirmation);
                                WriteCommand(Command.Dispose);
                                withStart = true;
                                continue;
                            }
                        }
                        catch (Exception) { }


                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            withStart = false;
                            continue;
                        }
                        
                        // A reply led by the acknowledge byte has its CRC checked from offset 1; a
                        // reply taken from DeleteStartOffline may lack that byte.
                        if (Command.CheckCRC(readBuffer, readBuffer[0] == Command.AcknowledgeSign ? 1 : 0))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            // DoneSignIndex and EndSignIndex are positions in a reply led by the
                            // acknowledge byte, so without that byte everything sits one position
                            // to the left and 1 is subtracted. For example, with DoneSignIndex 5,
                            // an unprefixed reply is checked at index 4.
                            if (readBuffer[Command.DoneSignIndex - (readBuffer[0] == Command.AcknowledgeSign ? 0 : 1)] == Command.DoneSign)
                            {
                                repeat = false;
                                RetryCount = 0;                                

                                return true;
                            }
                            else if (readBuffer[Command.EndSignIndex - (readBuffer[0] == Command.AcknowledgeSign ? 0 : 1)] == Command.EndSign)
                            {
                                repeat = false;
                                RetryCount = 0;
                                return false;
                            }

                            PreRetry(ref RetryCount);
                        }
                        else
                        {
                            PreRetry(ref RetryCount);
                        }
                    }
                    catch (TimeoutException)
                    {
                        Port.ReadTimeout = ReadTimeout;
                        PreRetry(ref RetryCount);
                        // After a timeout the next pass rebuilds the session with
                        // DeleteStartOffline instead of plain Start.
                        withStart = true;
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Sends Initialize until the device answers. Any reply that does not start with the block
        /// begin sign, or that passes the online initialize check, is returned at once as the
        /// caller's reply. An offline initialize block is returned only when its serial number
        /// differs from the stored one. If the serial number matches, or cannot be parsed, the
        /// block is confirmed and an empty array is returned, which tells DeleteItem to send its
        /// command again.
        /// </summary>
        private byte[] DeleteStartOffline()
        {
            bool repeat = true;

            while (repeat)
            {
                WriteCommand(Command.Initialize);
                byte[] readBuffer = null;
                try
                {
                    readBuffer = ReadResponse();
                }
                catch (TimeoutException)
                {
                    // Timeouts here count against StartRetryCount, so this loop ends only on a
                    // reply or on the retry-limit exception.
                    PreRetry(ref StartRetryCount);
                    continue;
                }

                if (readBuffer[0] == Command.BlockBeginSign)
                {
                    if (!Command.CheckOnlineInitializeResponse(readBuffer))
                    {
                        repeat = false;

                        try
                        {
                            if (deviceSerialNumber != Command.GetSerialNumber("Initialize", readBuffer))
                            {
                                StartRetryCount = 0;
                                return readBuffer;

                            }
                        }
                        catch (Exception) { }
                    }
                    else
                    {
                        StartRetryCount = 0;
                        return readBuffer;
                    }
                }
                else
                {
                    StartRetryCount = 0;
                    return readBuffer;
                }
            }

            StartRetryCount = 0;
            WriteCommand(Command.Confirmation);
            return new byte[0];
        }

        /// <summary>
        /// Reads one report record and returns it with the item index taken from the reply, not the
        /// one requested. Text that the command builder does not mark as active becomes an empty
        /// record. When the device signals End or Done, CsvData with index 0 and empty text is
        /// returned instead of an exception, so a caller paging through items can stop on that
        /// value.
        /// </summary>
        public CsvData TReadItem(string commandID, int itemIndex)
        {
            // Resets the builder's report state for this command before the read.
            Command.InitializePluReportData(commandID);

            int readItemIndex = itemIndex;

            try
            {
                byte[] readBuffer = TRead(commandID, readItemIndex);

                readItemIndex = Command.GetItemIndex(commandID, readBuffer);
                string data = Command.GetData(commandID, readItemIndex, readBuffer);

                if (Command.IsPluReportDataActive(data))
                {
                    return new CsvData(readItemIndex, data);                    
                }
                else
                {
                    return new CsvData(readItemIndex, "");                    
                }
            }
            catch (ApplicationException ex)
            {
                if ((ex.Data["Cause"] != null) && 
                    ((ex.Data["Cause"].ToString() == "EndCode") || (ex.Data["Cause"].ToString() == "DoneCode")))
                {
                    return new CsvData(0, "");
                }
                throw ex;
            }
        }

        /// <summary>
        /// Reads an item with the same session recovery as DeleteItem but with the normal read
        /// timeout. It differs in two ways: a bad CRC throws right away instead of retrying, and a
        /// negative acknowledge repeats the command without a new handshake. After a timeout,
        /// TStartOffline rebuilds the session before the next attempt.
        /// </summary>
        private byte[] TRead(string commandID, int itemIndex)
        {
            try
            {
                Start();

                bool repeat = true;
                bool withStart = false;

                while (repeat)
                {
                    byte[] startBuffer = null;
                    if (withStart)
                    {
                        startBuffer = TStartOffline();
                    }

                    withStart = false;

                    if ((startBuffer == null) || (startBuffer.Length == 0))
                    {
                        WriteCommand(Command.Synchronization);
                        WriteCommand(Command.ReadItem(commandID, itemIndex));
                    }

                    try
                    {
                        
                        byte[] readBuffer = null;
                        if ((startBuffer == null) || (startBuffer.Length == 0))
                        {
                            readBuffer = ReadResponse();                            
                        }
                        else
                        {
                            readBuffer = startBuffer;
                        }
                        
                        try 
                        {
                            if (deviceSerialNumber == Command.GetSerialNumber("Initialize", readBuffer)) 
                            {
                                WriteCommand(Command.Confirmation);
                                WriteCommand(Command.Dispose);
                                withStart = true;
                                continue; 
                            } 
                        } 
                        catch (Exception) { }

                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            continue;
                        }                        

                        if (Command.CheckCRC(readBuffer, readBuffer[0] == Command.AcknowledgeSign ? 1 : 0))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            // The loop and RetryCount are cleared before the End and Done checks,
                            // so those exceptions leave the counter at zero.
                            repeat = false;
                            RetryCount = 0;

                            if (readBuffer[Command.EndSignIndex - (readBuffer[0] == Command.AcknowledgeSign ? 0 : 1)] == Command.EndSign)
                            {
                                ApplicationException ex = new ApplicationException("Reading command failed. Device responsed with End code. Command: " + commandID + " ItemIndex: " + itemIndex);
                                ex.Data.Add("Cause", "EndCode");
                                throw ex;
                            }
                            if (readBuffer[Command.DoneSignIndex - (readBuffer[0] == Command.AcknowledgeSign ? 0 : 1)] == Command.DoneSign)
                            {
                                ApplicationException ex = new ApplicationException("Reading command finished. Device responsed with done code. Command: " + commandID + " ItemIndex: " + itemIndex);
                                ex.Data.Add("Cause", "DoneCode");
                                throw ex;
                            }

                            Command.CheckReadData(commandID, itemIndex, readBuffer);
                            
                            return readBuffer;
                        }
                        else
                        {
                            throw new ApplicationException("bad crc");
                        }
                                                
                    }
                    catch (TimeoutException)
                    {
                        PreRetry(ref RetryCount, true);
                        withStart = true;
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Same handshake loop as DeleteStartOffline, except that an offline initialize block
        /// always replaces the stored serial number and leads to an empty result, so TRead resends
        /// its command. Any other reply is returned as the command's reply.
        /// </summary>
        private byte[] TStartOffline()
        {
            bool repeat = true;

            while (repeat)
            {
                WriteCommand(Command.Initialize);
                byte[] readBuffer = null;
                try
                {
                    readBuffer = ReadResponse();
                }
                catch (TimeoutException)
                {
                    PreRetry(ref StartRetryCount);
                    continue;
                }

                if (readBuffer[0] == Command.BlockBeginSign)
                {
                    if (!Command.CheckOnlineInitializeResponse(readBuffer))
                    {
                        repeat = false;
                        deviceSerialNumber = Command.GetSerialNumber("Initialize", readBuffer);
                    }
                    else
                    {
                        StartRetryCount = 0;
                        return readBuffer;

                    }
                }
                else
                {
                    StartRetryCount = 0;
                    return readBuffer;
                }
            }

            StartRetryCount = 0;
            WriteCommand(Command.Confirmation);
            return new byte[0];
        }
        #endregion

        #region online

        /// <summary>
        /// Sends one online command and waits for a single acknowledge byte, using the
        /// long-response timeout for commands the builder marks as long and the print timeout for
        /// the rest. After an acknowledge it sends Dispose and runs a new online handshake, so the
        /// session is ready for the next command, and it returns the builder's success flag. The
        /// last OnlineRelease command uses StartOnlineAfterRelease instead and always returns true.
        /// Any other byte or a timeout counts as a failed attempt, followed by a fresh online
        /// handshake before the command is resent.
        /// </summary>
        public bool OnlineWriteCommand(string commandID, string data, bool isLast)
        {
            try
            {
                bool repeat = true;

                string ecrData = Command.CheckWriteData(commandID, data);

                while (repeat)
                {
                    WriteCommand(Command.Synchronization);
                    
                    // The timeout has to be set before the command frame goes out, because the
                    // device may answer as soon as the write finishes.
                    if (Command.LongResponse(commandID))
                    {
                        Port.ReadTimeout = LongResponseReadTimeout;
                    }
                    else
                    {
                        Port.ReadTimeout = PrintReadTimeout;
                    }

                    WriteCommand(Command.WriteItem(commandID, ecrData));

                    try
                    {
                        byte readByte = ReadOnlineResponse();

                        Port.ReadTimeout = ReadTimeout;
                        if (readByte == Command.AcknowledgeSign)
                        {
                            repeat = false;
                            RetryCount = 0;

                            WriteCommand(Command.Dispose);

                            // Only the final release in a sequence (isLast) switches to the looser
                            // handshake; earlier releases fall through to StartOnline.
                            if (commandID == "OnlineRelease")
                            {
                                if (isLast)
                                {
                                    StartOnlineAfterRelease();
                                    return true;
                                }
                            }

                            StartOnline();
                            return Command.OnlineCommandSuccessed;
                        }
                        else
                        {
                            PreRetry(ref RetryCount);

                            StartOnline();
                        }
                    }
                    catch (TimeoutException)
                    {
                        Port.ReadTimeout = ReadTimeout;
                        PreRetry(ref RetryCount);
                        StartOnline();
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                Port.ReadTimeout = ReadTimeout;
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        #endregion

        #region additional methods

        /// <summary>
        /// Sends the pixel data of a bitmap in eight 256-byte blocks. Each block goes out only
        /// after the device answers with 0x06, and a 12-byte zero frame is sent first. The pixel
        /// data offset is the little-endian 32-bit value at bytes 10 to 13: bytes 3E 00 00 00 give
        /// 62. At most 2048 bytes after that offset are copied, and a shorter image leaves the rest
        /// of the buffer as zeros.
        /// </summary>
        public void LoadLogo(byte[] logoFileBytes)
        {
            int headerLength = logoFileBytes[10] + (logoFileBytes[11] << 8) + (logoFileBytes[12] << 16) + (logoFileBytes[13] << 24);
            int sendedBlockLength = 2048;
            int remainder = logoFileBytes.Length - headerLength;
            byte[] bmpBuffer = new byte[sendedBlockLength];
            Array.Copy(logoFileBytes, headerLength, bmpBuffer, 0, remainder < sendedBlockLength ? remainder : sendedBlockLength);
            
            // The first reply may take longer, so the interactive timeout is used; a timeout
            // anywhere in the exchange is reported as the device not being ready.
            Port.ReadTimeout = InteractiveReadTimeout;

            try
            {
                if (ReadResponseByte() == 0x06)
                {
                    byte[] serialBuffer = new byte[12];
                    WriteCommand(serialBuffer);
                }

                // The loop does not stop when a reply other than 0x06 arrives; that block is
                // skipped and the next reply is awaited.
                for (int i = 0; i < 8; i++)
                {
                    if (ReadResponseByte() == 0x06)
                    {
                        byte[] buffer = new byte[256];
                        Array.Copy(bmpBuffer, (i * 256), buffer, 0, 256);
                        WriteCommand(buffer);
                    }
                }
            }
            catch (TimeoutException)
            {
                Port.ReadTimeout = ReadTimeout;
                throw SybedorException.Throw("Device is not ready to load logo.", "99");
            }
            Port.ReadTimeout = ReadTimeout;
        }

        /// <summary>
        /// Uploads a 384 by 64 logo row by row through WriteItem. At 8 pixels per byte a row is 48
        /// bytes, and 64 rows make 3072 bytes, so the required total of 3134 leaves 62 bytes before
        /// the pixels.
        /// </summary>
        public bool LoadLogoN(byte[] logoFileBytes)
        {
            //64rows
            if (logoFileBytes.Length != 3134)
            {
                throw SybedorException.Throw("Image size has to be 384 x 64 pixels.", "99");
            }

            for (int i = 0; i < 64; i++)
            {
                byte[] row = new byte[48];
                // Rows are taken from the end of the file backwards: item 1 gets the last 48
                // bytes, item 2 the 48 before those, and so on, so the bottom-up row order of the
                // bitmap is sent top row first.
                Array.Copy(logoFileBytes, logoFileBytes.Length - 48 * (i + 1), row, 0, 48);
                string data = "";

                foreach (byte dataByte in row)
                {
                    // Each row becomes 96 upper-case hex characters; for example, bytes FF 00
                    // become "FF00".
                    data += string.Format("{0:X2}", dataByte);
                }

                // Stops at the first row the device answers with End and reports false; earlier
                // rows stay written.
                if (!WriteItem("LogoN", i + 1, data))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Collects journal bytes that the device sends without a request, reading single bytes
        /// until JournalBufferSize reads are done or a read times out. A timeout while the
        /// interactive timeout is still active means nothing arrived and is reported as an error. A
        /// timeout after the first byte just ends the journal. The collected bytes are logged and
        /// decoded with the device encoding.
        /// </summary>
        public string LoadJournal()
        {
            if (UseInteractiveReadTimeout)
            {
                Port.ReadTimeout = InteractiveReadTimeout;
            }
            UseInteractiveReadTimeout = false;

            List<byte> journalBytes = new List<byte>();
            try
            {
                for (int i = 0; i < JournalBufferSize; i++)
                {
                    byte[] bytesInt = ReadResponseInt();
                    journalBytes.Add(bytesInt[0]);

                    if (bytesInt[1] > 0x00)
                    {
                        journalBytes.Add(bytesInt[1]);
                    }

                    if (i == 0)
                    {
                        // After the first byte arrives, the rest of the stream is read with the
                        // shorter normal timeout.
                        Port.ReadTimeout = ReadTimeout;
                    }
                }
            }
            catch (TimeoutException)
            {
                if (Port.ReadTimeout.Equals(InteractiveReadTimeout))
                {
                    Port.ReadTimeout = ReadTimeout;
                    throw SybedorException.Throw("Device is not ready to load journal.", "99");
                }
            }

            Port.ReadTimeout = ReadTimeout;

            WriteLogFromDevice(journalBytes.ToArray());

            return Command.SybedorEncoding.GetString(journalBytes.ToArray());
        }

        /// <summary>
        /// Reads one journal item with the same retry pattern as ReadItem but returns the decoded
        /// data without checking the End or Done signs.
        /// </summary>
        public string LoadJournalCZ(int itemIndex)
        {
            try
            {
                string commandID = "JournalCZ";
                bool repeat = true;
                bool withStart = true;


                while (repeat)
                {
                    if (withStart)
                    {
                        Start();
                    }
                    withStart = true;

                    WriteCommand(Command.Synchronization);
                    WriteCommand(Command.ReadItem(commandID, itemIndex));

                    try
                    {
                        byte[] readBuffer = ReadResponse();

                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            withStart = false;
                            continue;
                        }

                        if (Command.CheckCRC(readBuffer))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            repeat = false;
                            RetryCount = 0;

                            return Command.GetData(commandID, itemIndex, readBuffer);
                        }
                        else
                        {
                            PreRetry(ref RetryCount);
                        }
                    }
                    catch (TimeoutException)
                    {
                        PreRetry(ref RetryCount);
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Sends the read command for item 0 of Journal2010 with the usual retry pattern and
        /// returns whether the confirmed reply carries the Done sign.
        /// </summary>
        public bool InitializeJournal2010()
        {
            try
            {
                string commandID = "Journal2010";
                bool repeat = true;
                bool withStart = true;


                while (repeat)
                {
                    if (withStart)
                    {
                        Start();
                    }
                    withStart = true;

                    WriteCommand(Command.Synchronization);
                    WriteCommand(Command.ReadItem(commandID, 0));

                    try
                    {
                        byte[] readBuffer = ReadResponse();

                        if (readBuffer[0] == Command.NegativeAcknowledgeSign)
                        {
                            PreRetry(ref RetryCount, false);
                            withStart = false;
                            continue;
                        }

                        if (Command.CheckCRC(readBuffer))
                        {
                            WriteCommand(Command.Confirmation);
                            WriteCommand(Command.Dispose);

                            repeat = false;
                            RetryCount = 0;

                            if (readBuffer[Command.DoneSignIndex] == Command.DoneSign)
                            {
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }
                        else
                        {
                            PreRetry(ref RetryCount);
                        }
                    }
                    catch (TimeoutException)
                    {
                        PreRetry(ref RetryCount);
                    }
                }

                //unreachable code
                throw new ApplicationException("Unreachable code - this exception should never be thrown.");
            }
            catch (ApplicationException ex)
            {
                RetryCount = 0;
                ClosePort();
                throw ex;
            }
        }

        /// <summary>
        /// Streams reader data into an archive file. It first sends the initialize command, waits
        /// 10 ms, then sends a read that selects records by number, by date or with no filter. Each
        /// block is checked with BCC, decoded and appended to the file, and acknowledged with a
        /// single AcknowledgeSign byte. Reading stops when a block ends in ETX or when the worker
        /// is cancelled, and the port is closed at the end.
        /// </summary>
        public void SybedorReaderRead(int statementNumber, DateTime statementDate, string archiveFile, System.ComponentModel.BackgroundWorker backgroundWorker)
        {
            string commandInitialize = "SybedorReaderInitialize";
            string commandRead = "SybedorReaderRead";
            string ecrData = String.Empty;

            if (statementNumber > 0)
            {
                commandRead = "SybedorReaderReadByNumber";
                // The number is sent as two hex bytes, low byte first; for example, 300 (0x012C)
                // becomes "2C,01". Only the low 16 bits are used.
                ecrData = string.Format("{0:X2}", (byte)statementNumber) + 
                          "," +
                          string.Format("{0:X2}", (byte)(statementNumber >> 8));
            }
            else if (statementDate > DateTime.MinValue)
            {
                commandRead = "SybedorReaderReadByDate";
                // The date is sent as day, month and two-digit year, each as a hex byte.
                ecrData = string.Format("{0:X2}", (byte)statementDate.Day) + "," +
                          string.Format("{0:X2}", (byte)statementDate.Month) + "," +
                          string.Format("{0:X2}", (byte)(statementDate.Year % 100));
            }

            WriteCommand(Command.WriteItem(commandInitialize));
            // Joining the current thread with a timeout only waits for those 10 ms, giving the
            // device time before the read command.
            Thread.CurrentThread.Join(10);
            WriteCommand(Command.ReadData(commandRead, ecrData));

            int progress = 0;
            while (true)
            {
                if (backgroundWorker.CancellationPending)
                {
                    break;
                }

                List<byte> bufferReader = ReadResponseBlock();
                if (!Command.CheckBCC(bufferReader.ToArray()))
                {
                    throw SybedorException.Throw("Incorrect BCC", "99");
                }
                File.AppendAllText(archiveFile, Command.GetData(commandRead, "0", bufferReader.ToArray()), Command.SybedorEncoding);

                progress += bufferReader.Count;

                // Progress is reported in batches of just over 1000 bytes, and the count restarts
                // after each report, so the reported value is a batch size, not a running total.
                if (progress > 1000)
                {
                    backgroundWorker.ReportProgress(progress);
                    progress = 0;
                }

                // The second-to-last byte is checked because the last byte of a block is its BCC.
                if (bufferReader[bufferReader.Count - 2] == ETX)
                {
                    break;
                }

                // The acknowledge is sent only for blocks that are not the last, which asks the
                // device for the next one.
                byte[] buffer = new byte[] { Command.AcknowledgeSign };
                WriteCommand(buffer);
            }

            ClosePort();
        }

        /// <summary>
        /// Runs the same initialize and read sequence as SybedorReaderRead with the info command,
        /// reads one block, closes the port and then checks the BCC before decoding.
        /// </summary>
        public string SybedorReaderInfo()
        {
            WriteCommand(Command.WriteItem("SybedorReaderInitialize"));
            Thread.CurrentThread.Join(10);
            WriteCommand(Command.ReadData("SybedorReaderInfo", ""));

            List<byte> buffer = ReadResponseBlock();
            ClosePort();

            if (!Command.CheckBCC(buffer.ToArray()))
            {
                throw SybedorException.Throw("Incorrect BCC", "99");
            }
            return Command.GetData("SybedorReaderInfo", "0", buffer.ToArray());
        }

        /// <summary>
        /// Reads a length-prefixed block: after two bytes, the second byte gives the length, and
        /// the total size is that value plus 5. For example, a second byte of 10 makes the loop
        /// read 15 bytes in all.
        /// </summary>
        private List<byte> ReadResponseBlock()
        {
            List<byte> buffer = new List<byte>();

            for (int i = 2, j = 0; j < i; j++)
            {
                byte readByte = (byte)Port.ReadByte();
                if (j == 1)
                {
                    i = readByte + 5;
                }
                buffer.Add(readByte);
            }

            WriteLogFromDevice(buffer.ToArray());

            return buffer;
        }

        #endregion
        #endregion

        #region private methods

        #region communication methods

        /// <summary>
        /// Reads the serial settings from the device entry. Failures that already carry an
        /// ErrorCode pass through unchanged, and the rest are wrapped with code 13.
        /// </summary>
        private void OpenPort()
        {
            try
            {
                OpenPort(Config.GetSetting("Devices/Device[@ID=\"" + DeviceID + "\"]/SerialPort/@Name"),
                    Config.GetSettingInt("Devices/Device[@ID=\"" + DeviceID + "\"]/SerialPort/@BaudRate"),
                    Config.GetSetting("Devices/Device[@ID=\"" + DeviceID + "\"]/SerialPort/@PortParity"),
                    Config.GetSettingInt("Devices/Device[@ID=\"" + DeviceID + "\"]/SerialPort/@DataBits"),
                    Config.GetSetting("Devices/Device[@ID=\"" + DeviceID + "\"]/SerialPort/@PortStopBits"));
            }
            catch (ApplicationException ex)
            {
                if ((ex.Data["ErrorCode"] == null) || (ex.Data["ErrorCode"].ToString().Length == 0))
                {
                    throw SybedorException.Throw("Cannot load configuration for Device ID: " + DeviceID, ex, "13");
                }
                else
                {
                    throw ex;
                }
            }
        }

        private void OpenPort(string portName, int baudRate)
        {
            OpenPort(portName, baudRate, "None", 8, "One");
        }

        /// <summary>
        /// Creates a new port object on each call, applies the settings and loads all four
        /// timeouts, and opens the port only after that succeeds. Exceptions from Open itself are
        /// not wrapped here.
        /// </summary>
        private void OpenPort(string portName, int baudRate, string portParity, int dataBits, string portStopBits)
        {
            Port = new SerialPortProvider();

            try
            {
                Port.PortName = portName;
                Port.BaudRate = baudRate;
                Port.PortParity = portParity;
                Port.DataBits = dataBits;
                Port.PortStopBits = portStopBits;

                ReadTimeout = Config.GetSettingInt("Communication/@ReadTimeout");
                PrintReadTimeout = Config.GetSettingInt("Communication/@PrintReadTimeout");
                LongResponseReadTimeout = Config.GetSettingInt("Communication/@LongResponseReadTimeout");
                InteractiveReadTimeout = Config.GetSettingInt("Communication/@InteractiveReadTimeout");

                Port.ReadTimeout = ReadTimeout;
            }
            catch (ApplicationException ex)
            {
                throw SybedorException.Throw("Cannot load configuration for Device ID: " + DeviceID, ex, "13");
            }

            Port.Open();
        }

        private void ClosePort()
        {
            Port.Close();
        }

        /// <summary>
        /// Reopens the port if a failed operation closed it, then runs the handshake for the
        /// current mode.
        /// </summary>
        private void Start()
        {
            if (!Port.IsOpened)
            {
                Port.Open();
            }

            Start(true);
        }

        private void Start(bool preInitialize)
        {
            if (mode == CommunicationMode.Online)
            {
                StartOnline();
            }
            else
            {
                StartOffline(preInitialize);
            }
        }

        /// <summary>
        /// Sends Initialize until an acceptable initialize block arrives, then stores the serial
        /// number and confirms. A reply that is not a block, or an online-style reply on an
        /// old-type device, is confirmed and retried. StartRetryCount reaching the offline limit
        /// ends the loop with an exception.
        /// </summary>
        private void StartOffline(bool preInitialize)
        {
            if (preInitialize && FirstStart)
            {
                WriteCommand(Command.PreInitialize);
            }
            FirstStart = false;


            bool repeat = true;

            
            while (repeat)
            {
                WriteCommand(Command.Initialize);
                byte[] readBuffer = null;
                try
                {
                    readBuffer = ReadResponse();
                }
                catch (TimeoutException)
                {
                    PreRetry(ref StartRetryCount);
                    continue; 
                }

                if (readBuffer[0] == Command.BlockBeginSign)
                {
                    if ((Command.CheckOnlineInitializeResponse(readBuffer) && OldTypeDevice)) 
                    {
                        WriteCommand(Command.Confirmation);
                        PreRetry(ref StartRetryCount);
                    } 
                    else
                    {
                        repeat = false;
                        deviceSerialNumber = Command.GetSerialNumber("Initialize", readBuffer);

                        // Clearing repeat and continuing ends the loop, which goes on to the final
                        // Confirmation.
                        continue;
                    }
                }
                else
                {
                    WriteCommand(Command.Confirmation);
                    PreRetry(ref StartRetryCount);
                }
            }

            StartRetryCount = 0;
            WriteCommand(Command.Confirmation);
        }

        /// <summary>
        /// Sends Initialize until a block passes the online initialize check, stores its serial
        /// number and data, and confirms. OnlineWriteCommand also calls it after each command to
        /// prepare the next one.
        /// </summary>
        public void StartOnline()
        {
            bool repeat = true;

            
            while (repeat)
            {
                WriteCommand(Command.Initialize);
                byte[] readBuffer = null;
                try
                {
                    readBuffer = ReadResponse();
                }
                catch (TimeoutException)
                {
                    PreRetry(ref StartRetryCount);
                    continue;
                }

                if (readBuffer[0] == Command.BlockBeginSign)
                {
                    if (!Command.CheckOnlineInitializeResponse(readBuffer))
                    {
                        // Offline-style blocks are not confirmed here; PreRetry sends Dispose
                        // before the next Initialize.
                        PreRetry(ref StartRetryCount);
                    }
                    else
                    {
                        repeat = false;
                        deviceSerialNumber = Command.GetSerialNumber("OnlineInitialize", readBuffer);
                        onlineResponseData = Command.GetData("OnlineInitialize", "", readBuffer);
                    }
                }
                else
                {
                    PreRetry(ref StartRetryCount);
                }
            }

            StartRetryCount = 0;
            WriteCommand(Command.Confirmation);
        }

        /// <summary>
        /// Like StartOnline, but accepts any block that starts with the block begin sign without
        /// the online check, because the device may already have left online mode after a release.
        /// </summary>
        private void StartOnlineAfterRelease()
        {
            bool repeat = true;

            while (repeat)
            {
                WriteCommand(Command.Initialize);
                byte[] readBuffer = null;
                try
                {
                    readBuffer = ReadResponse();
                }
                catch (TimeoutException)
                {
                    PreRetry(ref StartRetryCount);
                    continue;
                }

                if (readBuffer[0] == Command.BlockBeginSign)
                {
                    repeat = false;
                    deviceSerialNumber = Command.GetSerialNumber("OnlineInitialize", readBuffer);
                    onlineResponseData = Command.GetData("OnlineInitialize", "", readBuffer);
                }
                else
                {
                    PreRetry(ref StartRetryCount);
                }
            }

            StartRetryCount = 0;
            WriteCommand(Command.Confirmation);
        }
        #endregion

        #region test

        /// <summary>
        /// Probes the device with a single Initialize and no retries, and returns true once a
        /// block-begin reply arrives. A successful probe also stores the serial number, confirms an
        /// offline reply and sends Dispose; errors while doing so are swallowed and the result
        /// stays true. The write timeout is set to the read timeout only for this probe and then
        /// set back to -1.
        /// </summary>
        public bool TestDevice()
        {
            Port.WriteTimeout = ReadTimeout;            
            WriteCommand(Command.Initialize);
            byte[] readBuffer = null;
            try
            {
                readBuffer = ReadResponse();
            }
            catch (TimeoutException)
            {
                Port.WriteTimeout = -1;
                return false;
            }

            if (readBuffer[0] == Command.BlockBeginSign)
            {
                try
                {                    
                    deviceSerialNumber = Command.GetSerialNumber("Initialize", readBuffer);
                    if (!Command.CheckOnlineInitializeResponse(readBuffer))
                    {
                        WriteCommand(Command.Confirmation);
                    }
                    WriteCommand(Command.Dispose);
                }
                catch (Exception) { }
            }
            else
            {
                Port.WriteTimeout = -1;
                return false;
            }

            Port.WriteTimeout = -1;
            return true;
        }

        #endregion

        #region read/write bytes
        
        public void WriteDisposeCommand()
        {
            WriteCommand(Command.Dispose);
        }

        /// <summary>
        /// The frame is logged before it is written, so the log shows the request even when the
        /// write fails.
        /// </summary>
        private void WriteCommand(byte[] buffer)
        {
            WriteLogToDevice(buffer);

            Port.Write(buffer);
        }

        /// <summary>
        /// Reads until the block end sign appears and then three more bytes. If the sign is at
        /// index 5, then i becomes 5 and the loop keeps going while j is at most 8, which gives 9
        /// bytes in all. Only the first end sign counts, and any timeout from the port propagates
        /// to the caller's retry logic.
        /// </summary>
        private byte[] ReadResponse()
        {
            List<byte> buffer = new List<byte>();

            int i = -1;
            int j = 0;
            bool endSignFound = true;

            // i stays -1 until the end sign is seen, so the loop keeps reading; once set, the loop
            // runs through j = i + 3 inclusive after the increment.
            for (; i < 0 || j <= i + 3; j++)
            {
                buffer.Add((byte)Port.ReadByte());

                // Contains scans the whole buffer, but endSignFound allows i to be set only once,
                // at the position where the sign first appears.
                if (buffer.Contains(Command.BlockEndSign))
                {
                    if (endSignFound)
                    {
                        i = j;
                        endSignFound = false;
                    }
                }
            }

            byte[] readBuffer = buffer.ToArray();

            WriteLogFromDevice(readBuffer);

            return readBuffer;
        }

        private byte ReadResponseByte()
        {
            byte readByte = (byte)Port.ReadByte();

            byte[] buffer = new byte[1];
            buffer[0] = readByte;
            WriteLogFromDevice(buffer);

            return readByte;
        }

        /// <summary>
        /// Returns the byte read in the first slot; the second slot holds the shifted value cast to
        /// a byte. Nothing is logged here, and LoadJournal logs the whole journal at the end
        /// instead.
        /// </summary>
        private byte[] ReadResponseInt()
        {
            int readByte = Port.ReadByte();

            byte[] buffer = new byte[2];
            buffer[0] = (byte)readByte;
            buffer[1] = (byte)(readByte << 8);

            return buffer;
        }

        private string ReadResponseString()
        {
            string readResponse = Port.Read();
            WriteLogFromDevice(readResponse);

            return readResponse;
        }

        private byte ReadOnlineResponse()
        {
            byte readByte = (byte)Port.ReadByte();

            byte[] buffer = new byte[1];
            buffer[0] = readByte;
            WriteLogFromDevice(buffer);

            return readByte;
        }

        #endregion

        #region misc methods

        public string GetCommandID(string commandNameOrID)
        {
            return Command.GetCommandID(commandNameOrID);
        }

        #region retry management

        private void PreRetry(ref int retryCount)
        {
            PreRetry(ref retryCount, true);
        }

        /// <summary>
        /// Sends Dispose unless the caller asks not to, then counts the failure. Reaching the limit
        /// for the current mode resets the counter and throws code 40; otherwise the thread waits
        /// RetryWaitTime ms. With a limit of 3, the first two failures wait and the third throws,
        /// so three attempts are made in all.
        /// </summary>
        private void PreRetry(ref int retryCount, bool dispose)
        {
            if (dispose)
            {
                WriteCommand(Command.Dispose);
            }

            retryCount++;
            if (retryCount >= (mode == CommunicationMode.Online ? MaxRetryCountOnline : MaxRetryCountOffline))
            {
                retryCount = 0;
                throw SybedorException.Throw("Maximal connection retry count reached.", "40");
            }
            Thread.CurrentThread.Join(RetryWaitTime);
        }

        #endregion

        #region logging methods

        private void WriteLogToDevice(byte[] logValue)
        {
            WriteLog(logValue, "Send to device:");
        }

        private void WriteLogFromDevice(byte[] logValue)
        {
            WriteLog(logValue, "Get from device:");
        }

        /// <summary>
        /// Appends one entry per frame, opening and closing the file each time. The entry is a
        /// header line with the direction, byte count, timestamp and time since the previous entry,
        /// then the bytes as space-separated hex, then the bytes as ASCII text, then a blank line.
        /// </summary>
        private void WriteLog(byte[] logValue, string directionText)
        {
            if (!LoggingEnabled)
            {
                return;
            }

            DateTime logTime = DateTime.Now;
            TimeSpan logTimePassed = logTime - PreviousLogTime;

            StreamWriter streamWriter = new StreamWriter(LogFilePath, true);

            streamWriter.WriteLine(directionText +
                                   " " + logValue.Length.ToString() + " bytes " +
                                   logTime.ToString(FileNameDateExtended ? "HH:mm:ss.fff" : "dd.MM.yyyy HH:mm:ss") +
                                   " +" + logTimePassed.Seconds.ToString() + "." + logTimePassed.Milliseconds.ToString("000"));

            string bytesAsString = "";

            foreach (byte logByte in logValue)
            {
                bytesAsString += string.Format("{0:X2}", logByte) + " ";
            }

            streamWriter.WriteLine(string.Format("{0:X2}", bytesAsString.Trim()));

            streamWriter.WriteLine(Encoding.ASCII.GetString(logValue));
            streamWriter.WriteLine();
            streamWriter.Close();

            PreviousLogTime = logTime;
        }

        private void WriteLogToDevice(string logValue)
        {
            WriteLog(logValue, "Send to device:");
        }

        private void WriteLogFromDevice(string logValue)
        {
            WriteLog(logValue, "Get from device:");
        }

        /// <summary>
        /// Same entry layout as the byte version, but the string is written as it is, without a hex
        /// dump.
        /// </summary>
        private void WriteLog(string logValue, string directionText)
        {
            if (!LoggingEnabled)
            {
                return;
            }

            DateTime logTime = DateTime.Now;
            TimeSpan logTimePassed = logTime - PreviousLogTime;

            StreamWriter streamWriter = new StreamWriter(LogFilePath, true);

            streamWriter.WriteLine(directionText +
                                   " " + logValue.Length.ToString() + " bytes " +
                                   logTime.ToString(FileNameDateExtended ? "HH:mm:ss.fff" : "dd.MM.yyyy HH:mm:ss") +
                                   " +" + logTimePassed.Seconds.ToString() + "." + logTimePassed.Milliseconds.ToString("000"));

            streamWriter.WriteLine(logValue);
            streamWriter.WriteLine();
            streamWriter.Close();

            PreviousLogTime = logTime;
        }

        /// <summary>
        /// Reads the logging switch and, when it is on, decides whether the file name carries the
        /// current day as yyyyMMdd. It then makes sure the logs folder and the file exist. The path
        /// is relative, so the folder is created under the process's working directory.
        /// </summary>
        private void LoadLoggingConfig()
        {
            LoggingEnabled = Convert.ToBoolean(Config.GetSetting("Logging/@Enabled"));

            if (!LoggingEnabled)
            {
                return;
            }

            FileNameDateExtended = System.Convert.ToBoolean(Config.GetSetting("Logging/@Enabled"));

            string logPath = "logs";
            // With the date part the name looks like communication_20240101.log; without it the
            // name is communication_.log.
            LogFilePath = logPath + "/communication_" + (FileNameDateExtended ? DateTime.Now.ToString("yyyyMMdd") : "") + ".log";
            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }
            if (!File.Exists(LogFilePath))
            {
                StreamWriter streamWriter = File.CreateText(LogFilePath);
                streamWriter.Close();
            }
        }

        #endregion

        #endregion

        #endregion
    }
}

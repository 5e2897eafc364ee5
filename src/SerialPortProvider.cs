/*
 * Owns one SerialPort that is created in the constructor. Callers set the port settings through
 * write-only properties before calling Open; Open and Close do nothing when the port is already in
 * the requested state. Write, WriteLine, ReadByte and Read pass straight through to the port and
 * turn the listed exception types into SybedorException.
 */
using System;
using System.IO.Ports;

namespace Belrovik.Sybedor.Communication
{
    /// <summary>
    /// Wraps SerialPort and rethrows its failures as SybedorException with a code per operation: 04
    /// setup or open, 05 close, 06 write, 07 read.
    /// </summary>
    internal class SerialPortProvider
    {
        private SerialPort Port;

        internal SerialPortProvider()
        {
            Port = new SerialPort();
        }

        public String PortName
        {
            // SerialPort rejects a name change while the port is open. That exception is not
            // wrapped here.
            set { Port.PortName = value; }
        }

        public int BaudRate
        {
            // SerialPort rejects values of zero or below with an ArgumentOutOfRangeException,
            // which is not wrapped here.
            set { Port.BaudRate = value; }
        }

        /// <summary>
        /// Only exact, case-sensitive Parity names are accepted. For example, "even" is rejected
        /// with code 04.
        /// </summary>
        public String PortParity
        {
            set
            {
                switch (value)
                {
                    case "Even":
                        Port.Parity = Parity.Even;
                        break;
                    case "Mark":
                        Port.Parity = Parity.Mark;
                        break;
                    case "None":
                        Port.Parity = Parity.None;
                        break;
                    case "Odd":
                        Port.Parity = Parity.Odd;
                        break;
                    case "Space":
                        Port.Parity = Parity.Space;
                        break;
                    default:
                        throw SybedorException.Throw("Unknown SerialPort Parity value: " + value, "04");
                }
            }
        }

        /// <summary>
        /// SerialPort accepts 5 to 8 data bits. Values outside that range throw
        /// ArgumentOutOfRangeException, which this ArgumentException handler catches.
        /// </summary>
        public int DataBits
        {
            set
            {
                try
                {
                    Port.DataBits = value;
                }
                catch (ArgumentException ex)
                {
                    throw SybedorException.Throw("Unsupported SerialPort DataBits value: " + value, ex, "04");
                }
            }
        }

        /// <summary>
        /// Only exact, case-sensitive StopBits names are accepted, and any other value gives code
        /// 04.
        /// </summary>
        public String PortStopBits
        {
            set
            {
                switch (value)
                {
                    case "None":
                        Port.StopBits = StopBits.None;
                        break;
                    case "One":
                        Port.StopBits = StopBits.One;
                        break;
                    case "OnePointFive":
                        Port.StopBits = StopBits.OnePointFive;
                        break;
                    case "Two":
                        Port.StopBits = StopBits.Two;
                        break;
                    default:
                        throw SybedorException.Throw("Unknown SerialPort StopBits value: " + value, "04");
                }
            }
        }

        /// <summary>
        /// The value is in milliseconds and limits how long ReadByte and Read wait for data.
        /// </summary>
        public int ReadTimeout
        {
            get { return Port.ReadTimeout; }
            set
            {
                Port.ReadTimeout = value;
            }
        }

        public int WriteTimeout
        {
            set
            {
                Port.WriteTimeout = value;
            }
        }

        public bool IsOpened
        {
            get
            {
                if (Port == null)
                    return false;
                return Port.IsOpen;
            }
        }

        public void Open()
        {
            // Calling Open again on an open port does nothing, so repeated calls are harmless.
            if (IsOpened) return;

            try
            {
                // DTR is set before opening, so the line is asserted as soon as the port opens.
                Port.DtrEnable = true;
                Port.Open();
            }
            catch (UnauthorizedAccessException ex)
            {
                throw SybedorException.Throw("Openning serial port failed.", ex, "04");
            }
            catch (ArgumentException ex)
            {
                throw SybedorException.Throw("Openning serial port failed.", ex, "04");
            }
            catch (System.IO.IOException ex)
            {
                throw SybedorException.Throw("Openning serial port failed.", ex, "04");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Openning serial port failed.", ex, "04");
            }
        }

        public void Close()
        {
            // Closing a port that is already closed does nothing.
            if (!IsOpened) return;

            try
            {
                Port.Close();
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Closing serial port failed.", ex, "05");
            }
        }

        public void Write(Byte[] buffer)
        {
            try
            {
                // Sends the whole buffer in one call.
                Port.Write(buffer, 0, buffer.Length);
            }
            catch (ArgumentException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (TimeoutException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
        }

        public void Write(String inputValue)
        {
            try
            {
                // The text is encoded with the port's Encoding, which SerialPort sets to ASCII by
                // default.
                Port.Write(inputValue);
            }
            catch (TimeoutException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (ArgumentNullException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
        }

        public void WriteLine(String inputValue)
        {
            try
            {
                // Port.NewLine, "\n" by default, is appended after the text.
                Port.WriteLine(inputValue);
            }
            catch (TimeoutException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (ArgumentNullException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Writing to serial port failed.", ex, "06");
            }
        }

        public int ReadByte()
        {
            try
            {
                // Waits up to ReadTimeout and returns the byte as an int.
                return Port.ReadByte();
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                throw SybedorException.Throw("Reading from serial port failed.", ex, "07");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Reading from serial port failed.", ex, "07");
            }
        }

        public string Read()
        {
            try
            {
                // Reads up to Port.NewLine, and the returned string does not include that
                // terminator.
                return Port.ReadLine();
            }
            catch (System.ServiceProcess.TimeoutException ex)
            {
                throw SybedorException.Throw("Reading from serial port failed.", ex, "07");
            }
            catch (InvalidOperationException ex)
            {
                throw SybedorException.Throw("Reading from serial port failed.", ex, "07");
            }
        }
    }
}

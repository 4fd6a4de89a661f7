using System;
using System.Collections.Generic;
using System.IO.Ports;
using MixCommon;

namespace MixHardware
{
    /// <summary>
    /// Base class for all Instruments that use RS-232 as the method of communication.
    /// </summary>
    public abstract class SerialDevice
    {
        /// <summary>
        /// The console.
        /// </summary>
        protected IConsole console;

        /// <summary>
        /// The Serial Port object
        /// </summary>
        protected SerialPort serialPort;

        /// <summary>
        /// The instance initializer.
        /// </summary>
        /// <param name="portName">Name of the port.</param>
        /// <param name="console">The console.</param>
        public SerialDevice(string portName, IConsole console)
        {
            // A null or empty name is stored as empty so PortName is never null.
            if ( string.IsNullOrEmpty(portName))
            {
                PortName = string.Empty;
            }
            else
            {
                PortName = portName;
            }
            this.console = console;
        }

        /// <summary>
        /// Gets the name of the COM port used to communicate with the device.
        /// </summary>
        /// <value>Name of the COM port.</value>
        public string PortName
        {
            get;
            protected set;
        }

        /// <summary>
        /// Gets a value indicating the newline character"\r" value.
        /// </summary>
        /// <value>The newline character </value>
        public string NewLine
        {
            // Reads the port directly, so it throws if serialPort has not been set by the
            // subclass.
            get { return serialPort.NewLine; }
        }

        /// <summary>
        /// Writes the specified text to the serial port.
        /// </summary>
        /// <param name="text">The text.</param>
        protected void Write(string text)
        {
            if (console != null)
            {
                // Logging trims the text but the port still gets it unchanged.
                console.Log(text.Trim());
            }

            serialPort.Write(text);            
        }

        /// <summary>
        /// Writes the specified text to the serial port.
        /// </summary>
        /// <param name="text">The text.</param>
        protected void WriteLine(string text)
        {
            if (console != null)
            {
                console.Log(text.Trim());
            }

            // Always ends with a carriage return regardless of serialPort.NewLine.
            serialPort.Write(text + "\r");
        }

        /// <summary>
        /// Return a string 
        /// </summary>
        /// <returns></returns>
        protected string ReadLine()
        {
            string reply = string.Empty;

            // Blocks until serialPort.NewLine arrives or the port's read timeout throws.
            reply = serialPort.ReadLine();

            if (console != null)
            {
                console.Log(reply);
            }

            return reply;
        }

        /// <summary>
        /// Closes the port connection.
        /// </summary>
        /// <returns>True if port has been closed successfully.</returns>
        public virtual bool Close()
        {
            // Any failure to close is reported as false instead of thrown.
            try
            {
                serialPort.Close();
                return true;
            }
            catch (Exception)
            { }
            return false;

        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="otherObj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object otherObj)
        {
            // Equality and hash code go by Name, so two devices with the same Name count as equal
            // whatever their port.
            return otherObj != null && this.ToString() == otherObj.ToString();
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            return this.ToString().GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Gets the name.
        /// Each serial port device must provide its own name
        /// which uniquely identifies it.
        /// </summary>
        /// <value>The name.</value>
        public abstract string Name { get; }

        /// <summary>
        /// shut down the serial device.
        /// </summary>
        public abstract void Shutdown();

        /// <summary>
        /// Open the connection.
        /// </summary>
        /// <returns>True if connection was opened successfully.</returns>
        public abstract bool Open();

        /// <summary>
        ///  Returns a list of serial ports
        /// </summary>
        /// <returns></returns>
        public abstract List<string> GetSerialPorts();
    }
}

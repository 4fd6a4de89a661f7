using System;
using System.IO.Ports;
using System.ComponentModel;
using System.Threading;

namespace MixHardware
{
    /// <summary>
    /// Define a class for a serial port communication which supports expression of desire to cancel communication.
    /// </summary>
    public class AsyncSerialPort : SerialPort
    {
        BackgroundWorker openWorker = new BackgroundWorker();

        /// <summary>
        /// The exception thrown in Open attempt
        /// </summary>
        private Exception openException;

        /// <summary>
        /// A flag indicating whether open was successful
        /// </summary>
        private bool success;

        /// <summary>
        /// The lock used to synchronize threads.
        /// </summary>
        private object openLock = new object();

        /// <summary>
        /// Initializes a new instance of the SerialPort class using the specified port name, baud rate, parity bit, data bits, and stop bit.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        public AsyncSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits)
        {
        }

        /// <summary>
        /// Opens a new serial port connection with the port name and baud rate specified by the PortName and 
        /// BaudRate properties, respectively.
        /// </summary>
        public void OpenAsync()
        {
            // The handler is added on every call, so a second call on the same port would run Open
            // once per subscription.
            openWorker.DoWork += openWorker_DoWork;

            openWorker.RunWorkerAsync();

            lock (openLock)
            {
                // Waits at most one second for the worker to pulse; a timeout is told apart only
                // by success still being false.
                Monitor.Wait(openLock, 1000);
            }

            if (openException != null)
            {
                // if an exception occurred with open, throw it.
                throw openException;
            }
            
            // No exception and no success means Open has not finished in time; the port is closed
            // and a timeout is reported.
            if  (!success)
            {
                Close();
                throw new IdaxTimeoutException();
            }
        }

        public void openWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Open();
                success = true;
            }
            catch (Exception ex)
            {
                openException = ex;
            }

            // The pulse is sent under the lock and after the result fields are set, so the waiting
            // thread sees them once it wakes.
            lock ( openLock)
            {
                Monitor.Pulse(openLock);
            }
        }

    }
}

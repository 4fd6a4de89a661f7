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
        BackgroundWorker openWorker;

        /// <summary>
        /// The exception thrown in Open attempt
        /// </summary>
        private Exception openException;

        /// <summary>
        /// A flag indicating whether open was successful
        /// </summary>
        private bool success;

        /// <summary>
        /// Set under the lock when the wait ended without a result, so a late Open closes the port
        /// again.
        /// </summary>
        private bool timedOut;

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
            // Each call has its own worker, which runs Open once, and the results of an earlier
            // call are cleared, so each call reports its own.
            openWorker = new BackgroundWorker();
            openWorker.DoWork += openWorker_DoWork;
            openException = null;
            success = false;
            timedOut = false;

            openWorker.RunWorkerAsync();

            lock (openLock)
            {
                // Waits at most one second for the worker to pulse; a timeout is told apart by
                // neither result being set.
                Monitor.Wait(openLock, 1000);
                timedOut = !success && openException == null;
            }

            if (openException != null)
            {
                // if an exception occurred with open, throw it.
                throw openException;
            }
            
            // No exception and no success means Open has not finished in time; the port is closed
            // and a timeout is reported.
            if  (timedOut)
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
                // The caller has already reported a timeout, so the port it gave up on is closed.
                if (timedOut)
                    Close();
                Monitor.Pulse(openLock);
            }
        }

    }
}

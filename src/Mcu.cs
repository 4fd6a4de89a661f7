using System;
using System.Text;
using System.ComponentModel;
using System.IO;

namespace MixHardware
{
    /// <summary>
    /// The class of MCU, which have common function and can be extended.
    /// </summary>
    public abstract class Mcu
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Mcu"/> class.
        /// </summary>
        /// <param name="instr">The platform.</param>
        /// <param name="name">The name.</param>
        public Mcu(IdaxPlatform instr, string name)
        {
            Instr = instr;
            Name = name;
        }

        protected IdaxPlatform Instr
        {
            get;
            private set;
        }

        protected string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Updates the firmware of the MCU.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="updater">The updater.</param>
        /// <returns></returns>
        public string Update(string fileName, BackgroundWorker updater)
        {
            // The file is closed afterwards, so the next module can open it too.
            using (Stream stream = new FileStream(fileName, FileMode.Open))
                return Update(stream, updater);
        }

        /// <summary>
        /// Updates the firmware of the MCU.
        /// </summary>
        /// <param name="stream">The stream.</param>
        /// <param name="updater">The updater.</param>
        /// <returns></returns>
        public string Update(Stream stream, BackgroundWorker updater)
        {
            if (stream == null)
                return null;

            // Set to unknown.
            updater.ReportProgress(1000);

            // Get the code and MD5 checksum of it.
            StringBuilder code = new StringBuilder();
            StringBuilder codeChecksum = new StringBuilder();
            string readLine;

            // Rewinds so a stream that was already read or written still yields the whole file.
            stream.Position = 0;

            // Get our stream
            StreamReader sr = new StreamReader(stream);

            // Write out a string for every new line.
            while (sr.Peek() >= 0)
            {
                readLine = sr.ReadLine();
                code.AppendLine(readLine);
                codeChecksum.Append(readLine);
            }

            // The checksum is taken over the lines joined without line breaks, while the payload
            // sent below keeps them, so the device must hash the code the same way.
            string md5 = Md5.GetMD5(codeChecksum.ToString());

            // Send the command to flash the mcu.
            StringBuilder request = new StringBuilder();
            // Request layout: header, MD5 and code separated by carriage returns, ended by a
            // percent sign.
            request.Append("#" + Name + ".fwupgrade");
            request.Append("\r" + md5);
            request.Append("\r" + code);
            request.Append("%");

            string reply;
            // Flashing gets a 30000 timeout, far longer than the default used for the other
            // requests.
            Instr.SendRequest(request.ToString(), out reply, 30000);

            // Get instrument version.
            string ping;
            // The version is the part of the ping reply before the first hyphen; a reply with no
            // hyphen makes IndexOf return -1 and Substring throw.
            Instr.SendRequest("#" + Name + ".ping", out ping);
            int firsthyphen = ping.IndexOf("-");
            ping = ping.Substring(0, firsthyphen);

            return ping;
        }

        /// <summary>
        /// Checks the connection with the MCU.
        /// Returns true if talking to instrument.
        /// Returns false if instrument not detected.
        /// </summary>
        /// <returns></returns>
        public bool Ping()
        {
            string ignored;
            try
            {
                // Only a NAK counts as "not detected"; any other exception from SendRequest
                // propagates to the caller.
                Instr.SendRequest ("#" + Name + ".ping?", out ignored);
            }
            catch (IdaxNakException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gets the version reported by MCU, or return "N/A" if not talking to instrument.
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            string reply;
            try
            {
                // The full ping reply is returned, unlike Update, which cuts it at the first
                // hyphen.
                Instr.SendRequest("#" + Name + ".ping?", out reply);
            }
            catch (IdaxNakException)
            {
                return "N/A";
            }
            return reply;
        }




    }
}

// Stand-in for an instrument of the library's three models (delta4, idax3, cdax605), a device
// that is not rebuilt here: it plays one on a pseudo-terminal and answers the library's requests
// from what the unit holds, keeping whatever the library writes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MixHardware.Stubs
{
    /// <summary>An MCU module of the unit: amx, amx2, crb or vax.</summary>
    public class Module
    {
        public string Version = "1.4-12";
        public bool Absent, Outdated;
        public int Config;
        public byte[] Memory = new byte[0];
        public int MemorySize = 4096;
        /// <summary>Per quantity (temp, humid, ttemp): value, warn limit, critical limit.</summary>
        public Dictionary<string, double[]> Climate = new Dictionary<string, double[]>
        {
            { "temp", new[] { 25.0, 40.0, 50.0 } },
            { "humid", new[] { 40.0, 70.0, 90.0 } },
            { "ttemp", new[] { 30.0, 60.0, 80.0 } },
        };
    }

    public class InstrumentStandIn : IDisposable
    {
        public const int FileCount = 5;

        public string Config, Firmware;
        /// <summary>Old IDAX300 firmware refuses #IDN? and answers #CIO.SWBUILD? only.</summary>
        public bool RefusesIdn;
        /// <summary>A unit that is switched off reads requests and answers none.</summary>
        public bool Silent;
        public List<string> Devices = new List<string> { "CIO", "DC", "EM" };
        public Dictionary<string, Module> Modules = new Dictionary<string, Module>();
        public string[] Files = new string[FileCount];
        public string[] FileSums = new string[FileCount];
        public int FileSize = 65536;
        public byte[] EeData = new byte[0];
        public string IpConfig = "10.1.2.3;255.255.255.0;10.1.2.1", EthConfig = "00-1A-2B-3C-4D-5E";
        public bool Idax206, OutputOn = true, Loopback;
        public string Serial = string.Empty, XvuSerial = string.Empty;
        public double Frequency = 50, SampleRate = 10000, IntegrationTime = 1;
        public double[] Dc = { 12, -3, 5, 0 };
        public double[] Real = { 1.0, 0.5, 0.25, 0.125 }, Imaginary = { 0.1, -0.05, 0.02, -0.01 };
        /// <summary>Older firmware sends each voltage as one x+yi token.</summary>
        public bool TokenFormat;
        public int[] Extremes = new int[4];
        public List<string> Status = new List<string>();
        public string InvStatus = "ok ";
        public string BootMode;
        public List<string> Loaded = new List<string>();
        public List<string> Received = new List<string>();

        private readonly Pty pty = new Pty();
        private readonly Thread thread;
        private volatile bool stopped;
        private readonly StringBuilder head = new StringBuilder(), payload = new StringBuilder();
        private enum Mode { Command, Data, Boot }
        private Mode mode = Mode.Command;
        private bool bootFailed;

        public InstrumentStandIn(string config, string firmware)
        {
            Config = config;
            Firmware = firmware;
            if (config == "delta4")
            {
                Modules["amx"] = new Module();
                Modules["crb"] = new Module { Config = 0xa0 };
            }
            else if (config == "idax3")
                Modules["vax"] = new Module { Config = 0xa2 };
            else
            {
                Modules["amx"] = new Module();
                Modules["amx2"] = new Module();
            }
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        public string PortName { get { return pty.PortName; } }

        public Version Version
        {
            get { return new Version(Firmware.Replace('-', '.')); }
        }

        public void StoreFile(int index, string text)
        {
            Files[index] = text;
            FileSums[index] = Md5(Encoding.UTF8.GetBytes(text));
        }

        private void Serve()
        {
            while (!stopped)
            {
                foreach (byte b in pty.Read(100))
                    Feed((char)b);
            }
        }

        private void Feed(char c)
        {
            if (mode == Mode.Boot)
            {
                if (c != '\n')
                    head.Append(c);
                else
                    BootLine();
            }
            else if (mode == Mode.Data)
            {
                if (c != '%')
                    payload.Append(c);
                else
                {
                    mode = Mode.Command;
                    Complete(head.ToString(), payload.ToString());
                    head.Clear();
                    payload.Clear();
                }
            }
            else if (head.Length == 0 && (c == '\x1b' || c == '\x71'))
            {
                mode = Mode.Boot;
                BootMode = c == '\x71' ? "fpga" : "firmware";
                bootFailed = false;
                Loaded.Clear();
                Send("Start sending S-record file...\r\n");
            }
            else if (c == '\r')
            {
                string request = head.ToString().Trim();
                string lower = request.ToLowerInvariant();
                if (lower.StartsWith("#cio.fwrite=") || lower.EndsWith(".eewrite") || lower.EndsWith(".fwupgrade"))
                {
                    mode = Mode.Data;
                    return;
                }
                head.Clear();
                if (request.Length > 0)
                    Complete(request, null);
            }
            else if (c != '\n' || head.Length > 0)
                head.Append(c);
        }

        private void Complete(string request, string data)
        {
            string reply;
            lock (this)
            {
                request = request.Trim();
                Received.Add(request);
                if (Silent)
                    return;
                try
                {
                    reply = Reply(request, data);
                }
                catch (Exception)
                {
                    reply = Nak("bad request");
                }
            }
            if (reply != null)
                Send(reply);
        }

        private void Send(string text)
        {
            lock (pty)
                pty.Write(text);
        }

        private void SendLater(int milliseconds, string text)
        {
            new Thread(() => { Thread.Sleep(milliseconds); Send(text); }) { IsBackground = true }.Start();
        }

        private static string Ack(params string[] lines)
        {
            return string.Concat(lines.Select(l => l + "\r\n")) + "#ACK\r\n";
        }

        private static string Nak(string error)
        {
            return "#NAK " + error + "\r\n";
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        private static string[] Base64Lines(byte[] data)
        {
            return Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks)
                .Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static byte[] FromBase64(string data)
        {
            // The library sends "====" in place of an empty payload.
            string text = new string(data.Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            return text.Trim('=').Length == 0 ? new byte[0] : Convert.FromBase64String(text);
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private string Reply(string request, string data)
        {
            string lower = request.ToLowerInvariant();
            int dot = lower.IndexOf('.');
            if (!lower.StartsWith("#"))
                return Nak("unknown command");
            string target = dot < 0 ? string.Empty : lower.Substring(1, dot - 1);
            string command = lower.Substring(dot + 1);
            string arg = request.Contains("=") ? request.Substring(request.IndexOf('=') + 1) : string.Empty;

            if (lower == "#idn?")
                return RefusesIdn ? Nak("unknown command") : Ack(Config + "," + Firmware);
            if (lower == "#rst" || lower == "#cdax605.stop")
                return Ack();
            if (command == "1w?")
                return Devices.Any(d => d.ToLowerInvariant() == target) ? Ack() : Nak("no device");
            if (Modules.ContainsKey(target))
                return ModuleReply(target, Modules[target], command, arg, data);
            if (target == "cio")
                return CioReply(command, arg, data);
            if (target == "sys")
                return SysReply(command, arg);
            if (target == "dsp" || target == "meas")
                return DspReply(target, command);
            return Nak("unknown command");
        }

        private string ModuleReply(string name, Module module, string command, string arg, string data)
        {
            string tag = name.StartsWith("amx") ? "AMXPing" : "CRBPing";
            if (module.Absent)
                return Nak("EXCEPTION " + tag + " no reply");
            if (module.Outdated)
                return Nak("EXCEPTION " + tag + " version " + module.Version);

            switch (command)
            {
                case "ping?":
                case "ping":
                    return Ack(module.Version);
                case "fwupgrade":
                    int cr = data.IndexOf('\r');
                    string code = data.Substring(cr + 1).Replace("\r", string.Empty).Replace("\n", string.Empty);
                    return Md5(Encoding.UTF8.GetBytes(code)) == data.Substring(0, cr).Trim() ? Ack() : Nak("checksum error");
                case "getconfig?":
                    return Ack(module.Config.ToString("x"));
                case "eesize?":
                    return Ack(module.MemorySize.ToString(CultureInfo.InvariantCulture));
                case "eeread?":
                    return Ack(new[] { "MD5:" + Md5(module.Memory) }.Concat(Base64Lines(module.Memory)).ToArray());
                case "eewrite":
                    byte[] bytes = FromBase64(data);
                    if (bytes.Length > module.MemorySize)
                        return Nak("memory full");
                    module.Memory = bytes;
                    return Ack("MD5:" + Md5(bytes));
                case "climate?":
                    return Ack(string.Join(" ", module.Climate.Select(q => string.Format(CultureInfo.InvariantCulture,
                        "{0}={1} {0}_warn={2} {0}_crit={3} {0}_status={4}", q.Key, q.Value[0], q.Value[1], q.Value[2],
                        q.Value[0] >= q.Value[2] ? "crit" : q.Value[0] >= q.Value[1] ? "warn" : "ok"))));
                case "status?":
                    return Ack(Status.ToArray());
            }
            if (command.StartsWith("setconfig="))
            {
                module.Config = Convert.ToInt32(arg, 16);
                return Ack();
            }
            return Nak("unknown command");
        }

        private string CioReply(string command, string arg, string data)
        {
            int index;
            if (command.StartsWith("f") && int.TryParse(command.Substring(command.IndexOf('=') + 1).TrimEnd('?'), out index))
            {
                if (index < 0 || index >= FileCount)
                    return Nak("bad file index");
                if (command.StartsWith("fsize="))
                    return Ack(FileSize.ToString(CultureInfo.InvariantCulture));
                if (command.StartsWith("fmd5="))
                    return Ack(FileSums[index] ?? Md5(new byte[0]));
                if (command.StartsWith("fread="))
                    return string.IsNullOrEmpty(Files[index]) ? Nak("file empty") : Ack(Base64Lines(Encoding.UTF8.GetBytes(Files[index])));
                if (command.StartsWith("fwrite="))
                {
                    string text = Encoding.UTF8.GetString(FromBase64(data));
                    if (text.Length > FileSize)
                        return Nak("file too large");
                    StoreFile(index, text);
                    return Ack();
                }
            }
            switch (command)
            {
                case "swbuild?":
                    return Ack(Firmware.Substring(Firmware.IndexOf('-') + 1));
                case "enloopbk=1":
                    Loopback = true;
                    return Ack();
                case "eemd5?":
                    return Ack(Md5(EeData));
                case "eeread?":
                    return Ack(Base64Lines(EeData));
                case "eewrite":
                    EeData = FromBase64(data);
                    return Ack();
                case "ipconfig?":
                    return Ack(IpConfig);
                case "ethconfig?":
                    return Ack(EthConfig);
                case "idax206?":
                    return Ack(Idax206 ? "1" : "0");
                case "5vind?":
                    return Ack(OutputOn ? "1" : "0");
                case "reboot":
                    SendLater(300, "U-Boot\r\nStarting kernel ...\r\nFE readdatabytes...\r\n");
                    return "#REBOOT\r\n";
            }
            if (command.StartsWith("ipconfig="))
                IpConfig = arg;
            else if (command.StartsWith("ethconfig="))
                EthConfig = arg;
            else if (command.StartsWith("idax206="))
                Idax206 = arg == "1";
            else
                return Nak("unknown command");
            return Ack();
        }

        private string SysReply(string command, string arg)
        {
            if (command == "getserial?")
                return Ack(Serial);
            if (command == "getxvuserial?")
                return Ack(XvuSerial);
            if (command.StartsWith("setserial="))
                Serial = arg;
            else if (command.StartsWith("setxvuserial="))
                XvuSerial = arg;
            else
                return Nak("unknown command");
            return Ack();
        }

        private string DspReply(string target, string command)
        {
            if (command.StartsWith("extreme"))
            {
                int index = (command.Contains("low") ? 1 : 0) + 2 * (command[command.Length - 2] - '0');
                return target == "dsp" ? Ack(Extremes[index].ToString(CultureInfo.InvariantCulture)) : Nak("unknown command");
            }
            if (command == "invstatus?" && target == "dsp")
                return Ack(InvStatus);
            // Firmware up to 2.0.110 measures under "meas", later firmware under "dsp".
            if (target != (Version <= new Version(2, 0, 110) ? "meas" : "dsp"))
                return Nak("unknown command");
            if (command.StartsWith("minitime="))
            {
                IntegrationTime = double.Parse(command.Substring("minitime=".Length), CultureInfo.InvariantCulture);
                return Ack();
            }
            if (command != "meas?")
                return Nak("unknown command");

            var fields = new List<string> { Number(Frequency), ((int)Math.Round(IntegrationTime * SampleRate)).ToString(CultureInfo.InvariantCulture) };
            fields.AddRange(Dc.Select(Number));
            for (int i = 0; i < 4; i++)
            {
                if (TokenFormat)
                    fields.Add(Number(Real[i]) + (Imaginary[i] < 0 ? "-" : "+") + Number(Math.Abs(Imaginary[i])) + "i");
                else
                    fields.AddRange(new[] { Number(Real[i]), Number(Imaginary[i]) });
            }
            return Ack(string.Join(",", fields));
        }

        private void BootLine()
        {
            string line = head.ToString().Trim();
            head.Clear();
            if (line.Length == 0)
                return;
            Loaded.Add(line);
            bootFailed |= !ValidRecord(line);
            if (line.StartsWith("S7") || line.StartsWith("S8") || line.StartsWith("S9"))
            {
                mode = Mode.Command;
                // The pause lets the library clear its input before it looks for the done lines.
                SendLater(500, bootFailed ? "FE verify failed\r\n" : "FE verify done\r\nFE readdatabytes done\r\n");
            }
        }

        /// <summary>An S-record holds its byte count, and its bytes add up to 0xff with the checksum.</summary>
        private static bool ValidRecord(string line)
        {
            try
            {
                if (line[0] != 'S' || line.Length % 2 != 0)
                    return false;
                var bytes = new List<int>();
                for (int i = 2; i < line.Length; i += 2)
                    bytes.Add(Convert.ToInt32(line.Substring(i, 2), 16));
                return bytes[0] == bytes.Count - 1 && (bytes.Sum() & 0xff) == 0xff;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            stopped = true;
            thread.Join();
            pty.Dispose();
        }
    }
}

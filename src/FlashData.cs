/*
 * Holds a snapshot of flash contents: numbered memory strings, a nullable model flag, IP settings,
 * a MAC address and EEPROM text. Equals compares two snapshots field by field and returns false at
 * the first difference.
 */
using System;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace MixHardware
{
    public class FlashData
    {
        public Dictionary<int, string> Memory { get; set; }
        public bool? IsIdax206 { get; set; }
        public IPAddress IpAddress { get; set; }
        public IPAddress IpNetmask { get; set; }
        public IPAddress IpGateway { get; set; }
        public PhysicalAddress MacAddress { get; set; }
        public StringBuilder EeData { get; set; }

        public FlashData()
        {
            // Only Memory starts non-null; the other properties stay null until set.
            Memory = new Dictionary<int, string>();
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            var data = obj as FlashData;
            if (data == null) return false;

            // Only this instance's keys are checked, so {1:"a"} equals {1:"a",2:"b"}, but the
            // reverse comparison is false.
            foreach (var kvp in Memory)
            {
                if (!data.Memory.ContainsKey(kvp.Key)) return false;
                if (data.Memory[kvp.Key] != Memory[kvp.Key]) return false;
            }
            
            // Nullable Equals treats two nulls as equal, and the static Equals calls below do the
            // same for the address objects.
            if (!IsIdax206.Equals(data.IsIdax206)) return false;
            if (!Equals(IpAddress, data.IpAddress)) return false;
            if (!Equals(IpNetmask, data.IpNetmask)) return false;
            if (!Equals(IpGateway, data.IpGateway)) return false;
            if (!Equals(MacAddress, data.MacAddress)) return false;
            if ((EeData == null) && (data.EeData == null)) return true;
            // The EEPROM text is compared, not the builders, whose capacities may differ.
            if ((EeData == null) || (data.EeData == null) || EeData.ToString() != data.EeData.ToString()) return false;

            return true;
        }
    }
}

// Stand-in for WMI's System.Management, which does not work under Mono. It serves only the class
// Lic.cs asks for, Win32_NetworkAdapterConfiguration, from System.Net.NetworkInformation: one
// object per network interface that is not loopback, with "IPEnabled" and "MacAddress".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementClass
    {
        public ManagementClass(string path)
        {
        }

        public ManagementObjectCollection GetInstances()
        {
            return new ManagementObjectCollection(NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => new ManagementObject(new Dictionary<string, object>
                {
                    { "IPEnabled", nic.OperationalStatus == OperationalStatus.Up && nic.GetIPProperties().UnicastAddresses.Count > 0 },
                    // WMI writes the address as upper-case hex pairs joined by colons.
                    { "MacAddress", string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))) },
                })));
        }
    }

    public class ManagementObjectCollection
    {
        readonly IEnumerable<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }
    }

    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }

        // Holds no native resource; the properties stay readable, as Lic.cs reads one after Dispose.
        public void Dispose()
        {
        }
    }
}

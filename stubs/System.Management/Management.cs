// Stand-in for Windows' WMI (System.Management), which does not run here. It answers the one query
// XComCPV makes, Win32_NetworkAdapterConfiguration of the IP-enabled adapters, from this machine's
// real adapters: each that is up, not loopback and has addresses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string _query;

        public ManagementObjectSearcher(string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // This stub throws NotSupportedException for any query that does not name
            // Win32_NetworkAdapterConfiguration, where WMI would run it. The rest of the query,
            // including any WHERE condition, is ignored.
            if (!_query.Contains("Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("Only Win32_NetworkAdapterConfiguration can be queried: " + _query);
            }

            List<ManagementObject> adapters = new List<ManagementObject>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties properties = nic.GetIPProperties();
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    properties.UnicastAddresses.Count == 0)
                {
                    continue;
                }

                string[] gateways = properties.GatewayAddresses.Select(g => g.Address.ToString()).ToArray();
                adapters.Add(new ManagementObject(new Dictionary<string, object>
                {
                    { "IPAddress", properties.UnicastAddresses.Select(a => a.Address.ToString()).ToArray() },
                    { "MACAddress", string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))) },
                    { "Description", nic.Description },
                    { "DefaultIPGateway", gateways.Length > 0 ? gateways : null },
                }));
            }
            return new ManagementObjectCollection(adapters);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// A property name the dictionary lacks throws KeyNotFoundException in this stub, where
        /// System.Management throws ManagementException.
        /// </summary>
        public object this[string propertyName] => _properties[propertyName];
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;

namespace XComCPV
{
    /// <summary>
    /// Labels each local adapter address as VisionComponent, CommunicationInterface or Unknown. It
    /// combines gateway data from WMI with addresses listed in two XML files under GPDataPath.
    /// </summary>
    public class IpAddressHelper
    {
        #region Constructors
        public IpAddressHelper()
        {
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        ///     Absoulte path to the GP Data folder
        /// </summary>
        public string GPDataPath { get; set; }
        #endregion Properties

        #region GetVisionComponentIPs
        /// <summary>
        ///     Reads all IP addresses from the 'VisionComponent.xml' file.<br/>
        ///     One VisionComponent instance can have multiple IP addresses defined.
        /// </summary>
        /// <returns>A list with IP addresses</returns>
        private List<string> GetVisionComponentIPs()
        {
            // A null path becomes empty, so Path.Combine yields the bare file name, resolved
            // against the current working directory.
            if (GPDataPath == null)
            {
                GPDataPath = string.Empty;
            }

            string visionCompPath = Path.Combine(GPDataPath, "VisionComponent.xml");
            List<String> ipVisionComp = new List<string>();
            // A missing file gives an empty list. Malformed XML makes LoadXml throw, and that is
            // not caught here, so GetIpAddresses throws too.
            if (File.Exists(visionCompPath))
            {
                string visionCompXml = File.ReadAllText(visionCompPath);
                XmlDocument doc = new XmlDocument();
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.LoadXml(visionCompXml);
                // "*" returns every element at any depth. Any element with a matching ValueName
                // child counts, wherever it sits in the file.
                XmlNodeList allNodes = doc.GetElementsByTagName("*");

                foreach (XmlNode node in allNodes)
                {
                    if (node["ValueName"] != null)
                    {
                        // Both spellings of the value name are accepted.
                        if (node["ValueName"].InnerText.Equals("IP Address", StringComparison.OrdinalIgnoreCase) ||
                            node["ValueName"].InnerText.Equals("IP Adress", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(node["Value"]?.InnerText))
                            {
                                // Comma-separated list. Entries are trimmed but not validated; "a,
                                // ,b" adds an empty string, which matches no adapter address.
                                string[] ipStrings = node["Value"].InnerText.Split(',');
                                foreach (string ipString in ipStrings)
                                {
                                    ipVisionComp.Add(ipString.Trim());
                                }
                            }
                        }
                    }
                }
            }
            return ipVisionComp;
        }
        #endregion GetVisionComponentIPs

        #region GetCommunicationInterfaceIPs
        /// <summary>
        ///     Reads all IP addresses from the 'CommunicationInterface.xml' file.
        /// </summary>
        private List<string> GetCommunicationInterfaceIPs()
        {

            if (GPDataPath == null)
            {
                GPDataPath = string.Empty;
            }

            string visionCompPath = Path.Combine(GPDataPath, "CommunicationInterface.xml");
            List<String> ipCommIf = new List<string>();

            if (File.Exists(visionCompPath))
            {
                string visionCompXml = File.ReadAllText(visionCompPath);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(visionCompXml);
                XmlNodeList allNodes = doc.GetElementsByTagName("*");

                foreach (XmlNode node in allNodes)
                {
                    if (node["ValueName"] != null)
                    {
                        if (node["ValueName"].InnerText.Equals("Local UDP Address", StringComparison.OrdinalIgnoreCase) ||
                            node["ValueName"].InnerText.Equals("Local UDP Address", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(node["Value"]?.InnerText))
                            {
                                string[] ipStrings = node["Value"].InnerText.Split(',');
                                foreach (string ipString in ipStrings)
                                {
                                    ipCommIf.Add(ipString.Split(new char[] { '/' })[0].Trim());
                                }
                            }
                        }
                    }
                }
            }
            return ipCommIf;
        }
        #endregion GetCommunicationInterfaceIPs

        #region GetNetworkInterfaceIP
        /// <summary>
        ///     Reads all network information from the network interface cards.
        /// </summary>
        /// <returns>List with the networks, one instance per network card.</returns>
        private List<InspectionSystemMonitorEntryIpAddress> GetNetworkInterfaceIP()
        {
            // Only IP-enabled adapters are returned, so disabled or unbound adapters never appear
            // in the result.
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = 'TRUE'");
            ManagementObjectCollection queryList = query.Get();

            List<NetworkData> ipNetIf = new List<NetworkData>();

            foreach (ManagementObject mo in queryList)
            {
                NetworkData data = new NetworkData();
                // This array can mix IPv4 and IPv6 strings. Each becomes its own output entry
                // below.
                data.IPAddresses = ((string[])mo["IPAddress"]).ToList();
                data.MacAddress = mo["MACAddress"].ToString();
                data.NetworkCard = mo["Description"].ToString();
                try
                {
                    // DefaultIPGateway is null when no gateway is set. ToList then throws, and the
                    // catch marks the adapter as gateway-less.
                    data.Gateways = ((string[])mo["DefaultIPGateway"]).ToList();
                }
                catch (Exception)
                {
                    data.Gateways = null;
                }
                ipNetIf.Add(data);
            }

            List<InspectionSystemMonitorEntryIpAddress> output = new List<InspectionSystemMonitorEntryIpAddress>();
            foreach (NetworkData item in ipNetIf)
            {
                for (int i = 0; i < item.IPAddresses.Count; i++)
                {
                    InspectionSystemMonitorEntryIpAddress iEntry = new InspectionSystemMonitorEntryIpAddress();
                    iEntry.Address = item.IPAddresses[i];
                    try
                    {
                        // An unparsable address leaves AddressFamily at its default (Unspecified).
                        // Such entries are left out of the IPv4 checks in GetCategorizedIPs.
                        IPAddress.TryParse(iEntry.Address, out IPAddress address);
                        iEntry.AddressFamily = address.AddressFamily;
                    }
                    catch (Exception) { }

                    // First guess only: an adapter with a default gateway counts as
                    // CommunicationInterface, one without as VisionComponent. GetCategorizedIPs
                    // refines this with the XML lists.
                    if (item.Gateways != null)
                    {
                        iEntry.SisUsageType = IsmSisUsageType.CommunicationInterface;
                    }
                    else
                    {
                        iEntry.SisUsageType = IsmSisUsageType.VisionComponent;
                    }

                    output.Add(iEntry);
                }
            }
            return output;
        }
        #endregion GetNetworkInterfaceIP

        #region GetCategorizedIPs
        /// <summary>
        ///     Categorized the information acquired from the network interface cards. <br />
        ///     Devides the network cards in categories based on the acquired information
        ///     from files.
        /// </summary>
        /// <param name="ipVisionComp">List with IP addresses from VisionComponent files</param>
        /// <param name="ipCommIf">List with IP addresess from CommunicationInterface</param>
        /// <param name="ipNetIf">List with network cards</param>
        private List<InspectionSystemMonitorEntryIpAddress> GetCategorizedIPs(List<string> ipVisionComp, List<string> ipCommIf, List<InspectionSystemMonitorEntryIpAddress> ipNetIf)
        {
            //// All adapters which match defined IPs from VisionComponent.xml
            //// Set SisUsageType -> VisionComponent
            foreach (string ip in ipVisionComp)
            {
                // Plain string comparison ignoring case; addresses are not normalized, so
                // differently written forms of one IP do not match.
                foreach (InspectionSystemMonitorEntryIpAddress item in ipNetIf.Where(item => item.Address.Equals(ip, StringComparison.OrdinalIgnoreCase)))
                {
                    item.SisUsageType = IsmSisUsageType.VisionComponent;
                }
            }
            //// All Network cards left over are Here and are linked with local IP addresses
            //// that are known links between systems.

            List<InspectionSystemMonitorEntryIpAddress> tmpCommIf = new List<InspectionSystemMonitorEntryIpAddress>();

            foreach (string ip in ipCommIf)
            {
                // Listed communication-interface addresses are set to VisionComponent as well.
                // Those that were CommunicationInterface by gateway are kept in tmpCommIf so they
                // can be restored.
                foreach (InspectionSystemMonitorEntryIpAddress item in ipNetIf.Where(item => item.Address.Equals(ip, StringComparison.OrdinalIgnoreCase)))
                {
                    if (item.SisUsageType == IsmSisUsageType.CommunicationInterface)
                    {
                        tmpCommIf.Add(item);
                    }
                    item.SisUsageType = IsmSisUsageType.VisionComponent;
                }
            }

            // If all IPv4 network cards are in state SIS_VISIONCOMPONENT, the cards
            // that were communication interfaces before are reset to communication interface.
            if (ipNetIf.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).All(ip => ip.SisUsageType == IsmSisUsageType.VisionComponent))
            {
                // Reached only when every IPv4 entry is now VisionComponent. With no IPv4 entries,
                // All is true and this block still runs.
                foreach (InspectionSystemMonitorEntryIpAddress ip in tmpCommIf)
                {
                    ip.SisUsageType = IsmSisUsageType.CommunicationInterface;
                }
            }

            // Brute Force
            // If all IPv4 network cards are still in state SIS_VISIONCOMPONENT,
            // their state is reset.
            if (ipNetIf.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).All(ip => ip.SisUsageType == IsmSisUsageType.VisionComponent))
            {
                // Final fallback: every IPv4 entry is still VisionComponent, e.g. two gateway-less
                // adapters that are absent from CommunicationInterface.xml. All of them become
                // Unknown, and non-IPv4 entries keep their state.
                foreach (InspectionSystemMonitorEntryIpAddress ip in ipNetIf.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                {
                    if (ip.SisUsageType == IsmSisUsageType.VisionComponent)
                    {
                        ip.SisUsageType = IsmSisUsageType.Unknown;
                    }
                }
            }

            // The same list from GetNetworkInterfaceIP is updated in place and returned.
            return ipNetIf;
        }
        #endregion GetCategorizedIPs

        #region GetIpAddress
        /// <summary>
        ///     Retrieves all locally known IP Address for a member station.
        /// </summary>
        /// <remarks>
        ///     Used to report local network interfaces to the server.<br />
        ///     Used when server creates a new member station -> fetches locally known information and sets new member station server sided.
        /// </remarks>
        /// <returns>List of IP Addresses of the member station.</returns>
        public List<InspectionSystemMonitorEntryIpAddress> GetIpAddresses()
        {
            // Both files are re-read and WMI is re-queried on every call; nothing is cached.
            List<String> ipVisionComp = GetVisionComponentIPs();
            List<String> ipCommIf = GetCommunicationInterfaceIPs();
            List<InspectionSystemMonitorEntryIpAddress> ipNetIf = GetNetworkInterfaceIP();

            return GetCategorizedIPs(ipVisionComp, ipCommIf, ipNetIf);
        }
        #endregion GetIpAddress

        #region Inner class - NetworkData
        /// <summary>
        /// One WMI adapter row before it is flattened to one entry per address. MacAddress and
        /// NetworkCard are not carried into the output.
        /// </summary>
        private class NetworkData
        {
            #region Properties
            /// <summary>
            /// IP addresses of the network interface card.
            /// </summary>
            public List<string> IPAddresses { get; set; }

            /// <summary>
            ///    Gateways for the network interface card.
            /// </summary>
            public List<string> Gateways { get; set; }

            /// <summary>
            ///    MAc address of the network interface card.
            /// </summary>
            public string MacAddress { get; set; }

            /// <summary>
            ///     Network card name
            /// </summary>
            public string NetworkCard { get; set; }

            #endregion Properties
        }
        #endregion Inner class - NetworkData
    }
}

/*
 * Checks InspectionSystemMonitorBusinessLogic against this machine's real network adapters and
 * against small XML configuration files that GpDataFolder provides for each using block. Expected
 * address labels are worked out separately from NetworkInterface by Adapters and LabelsByGateway.
 * They are then adjusted for addresses listed in the VisionComponent or CommunicationInterface
 * file and compared with what GetLocalIPAddress returns. Other tests read IO cards and calibration
 * data, and check what WriteInspectionSystemMonitorEntry stores on a CpvFixture server, whose
 * InspectionSystemMonitorEntries list what it received. Some tests need the machine to have a
 * gateway adapter with an IPv6 address and at least one IPv4 gateway address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;
using XComCPV.Service;
using XComFileSystem.GeneralConfig;
using Xunit;
using static XComCPV.Tests.GpDataFolder;

namespace XComCPV.Tests
{
    public class InspectionSystemMonitorTests
    {
        /// <summary>
        /// A Calibration element with When, Operator and Reason values. The calibration tests read
        /// the When text back as 30 November 2026, 14:05:00.
        /// </summary>
        private static readonly string MachineInfo = Xml("MachineInfo", Element("Calibration", "When", "2026-11-30T14:05:00", "Operator", "Operator A", "Reason", "Camera replaced"));

        /// <summary>
        ///     This machine's addresses as WMI lists them: those of each adapter that is up and not
        ///     loopback, with whether that adapter has a gateway.
        /// </summary>
        private static List<(string Address, AddressFamily Family, bool Gateway)> Adapters()
        {
            // Each address is keyed by its text. If the same address text appeared on two
            // adapters, ToDictionary in the helpers below would throw on the duplicate key.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses.Select(a => (a.Address.ToString(), a.Address.AddressFamily, n.GetIPProperties().GatewayAddresses.Count > 0)))
                .ToList();
        }

        /// <summary>
        ///     The labels without lists: by gateway, and Unknown for IPv4 when no IPv4 adapter has one.
        /// </summary>
        private static Dictionary<string, IsmSisUsageType> LabelsByGateway()
        {
            bool anyIPv4Gateway = Adapters().Any(a => a.Family == AddressFamily.InterNetwork && a.Gateway);
            return Adapters().ToDictionary(a => a.Address, a => a.Gateway ? IsmSisUsageType.CommunicationInterface
                                                               : a.Family == AddressFamily.InterNetwork && !anyIPv4Gateway ? IsmSisUsageType.Unknown : IsmSisUsageType.VisionComponent);
        }

        private static Dictionary<string, IsmSisUsageType> Labels()
        {
            // The labels as the code under test assigns them, keyed by address text like
            // LabelsByGateway so the two dictionaries compare directly.
            return InspectionSystemMonitorBusinessLogic.GetLocalIPAddress().ToDictionary(a => a.Address, a => a.SisUsageType);
        }

        private static string VisionComponentAddresses(IEnumerable<string> addresses)
        {
            return Xml("VisionComponent", Element("CameraSetting", "ValueName", "IP Adress", "Value", string.Join(", ", addresses)));
        }

        private static string CommunicationInterfaceAddresses(IEnumerable<string> addresses, string prefix)
        {
            return Xml("CommunicationInterface", Element("UdpSetting", "ValueName", "Local UDP Address", "Value", string.Join(",", addresses.Select(a => a + prefix))));
        }

        [Fact]
        public void GetLocalIPAddress_LabelsEveryAdapterAddressByItsGateway()
        {
            // With no configuration files, only the gateways decide the labels.
            using (new GpDataFolder())
            {
                Assert.Equal(LabelsByGateway(), Labels());
            }
        }

        [Fact]
        public void GetLocalIPAddress_ListedVisionComponentAddress_IsAVisionComponent()
        {
            // An address of a gateway adapter whose listing leaves an IPv4 gateway address behind.
            List<(string Address, AddressFamily Family, bool Gateway)> gateways = Adapters().Where(a => a.Gateway).ToList();
            // Picks the first gateway address for which another IPv4 gateway address remains.
            // Example: one IPv4 and one IPv6 gateway address gives the IPv6 one, because the IPv4
            // one stays. A machine with a single gateway address and nothing else gives null, and
            // the test fails at NotNull.
            string listed = gateways.Select(a => a.Address).FirstOrDefault(x => gateways.Any(a => a.Family == AddressFamily.InterNetwork && a.Address != x));
            Assert.NotNull(listed);

            using (new GpDataFolder(visionComponent: VisionComponentAddresses(new[] { listed })))
            {
                Dictionary<string, IsmSisUsageType> expected = LabelsByGateway();
                // A listed vision component address overrides the label its gateway would give it.
                expected[listed] = IsmSisUsageType.VisionComponent;
                Assert.Equal(expected, Labels());
            }
        }

        [Fact]
        public void GetLocalIPAddress_ListedCommunicationInterfaceAddresses_AreVisionComponentsUnlessNoIPv4IsLeft()
        {
            List<string> gatewayIPv4 = Adapters().Where(a => a.Gateway && a.Family == AddressFamily.InterNetwork).Select(a => a.Address).ToList();
            // First throws when no gateway adapter has an IPv6 address, so this test needs one on
            // the machine.
            string gatewayIPv6 = Adapters().First(a => a.Gateway && a.Family == AddressFamily.InterNetworkV6).Address;

            // Listing the IPv6 gateway address as a communication interface address turns it into
            // a vision component. The IPv4 gateway addresses keep their labels.
            using (new GpDataFolder(communicationInterface: CommunicationInterfaceAddresses(new[] { gatewayIPv6 }, "/64")))
            {
                Dictionary<string, IsmSisUsageType> expected = LabelsByGateway();
                expected[gatewayIPv6] = IsmSisUsageType.VisionComponent;
                Assert.Equal(expected, Labels());
            }

            // Every IPv4 address listed: none would be left, so they are restored.
            using (new GpDataFolder(communicationInterface: CommunicationInterfaceAddresses(gatewayIPv4, "/24")))
            {
                // With every IPv4 gateway address listed, the listing is ignored and the labels
                // equal the gateway ones.
                Assert.Equal(LabelsByGateway(), Labels());
            }
        }

        [Fact]
        public void GetLocalIPAddress_EveryIPv4AddressAVisionComponent_AllBecomeUnknown()
        {
            List<string> ipv4 = Adapters().Where(a => a.Family == AddressFamily.InterNetwork).Select(a => a.Address).ToList();

            using (new GpDataFolder(visionComponent: VisionComponentAddresses(ipv4)))
            {
                Dictionary<string, IsmSisUsageType> expected = LabelsByGateway();
                // With every IPv4 address a vision component, none keeps that label: all become
                // Unknown, while the IPv6 addresses keep their gateway labels.
                ipv4.ForEach(a => expected[a] = IsmSisUsageType.Unknown);
                Assert.Equal(expected, Labels());
            }

            using (new GpDataFolder(visionComponent: "<VisionComponent>"))
            {
                // An unclosed root element makes the read throw XmlException. The MachineInfo
                // readers instead return empty values for the same kind of file.
                Assert.Throws<XmlException>(() => InspectionSystemMonitorBusinessLogic.GetLocalIPAddress());
            }
        }

        [Fact]
        public void GetHardwareIoCards_ListsThePioCardsThenTheSerialOnes()
        {
            using (new GpDataFolder(communicationInterface: Xml("CommunicationInterface", Element("Serial", "Name", "COM1"), Element("PIO", "Name", "PIO A"), Element("PIO", "Name", "PIO B"))))
            {
                // PIO cards come before serial ones whatever their order in the file. Each is
                // written as "Kind: Name", joined with ", ".
                Assert.Equal("PIO: PIO A, PIO: PIO B, Serial: COM1", InspectionSystemMonitorBusinessLogic.GetHardwareIoCards());
            }
            using (new GpDataFolder())
            {
                // Without a communication interface file, the result is an empty string.
                Assert.Equal("", InspectionSystemMonitorBusinessLogic.GetHardwareIoCards());
            }
            using (new GpDataFolder(communicationInterface: "<CommunicationInterface>"))
            {
                Assert.Throws<XmlException>(() => InspectionSystemMonitorBusinessLogic.GetHardwareIoCards());
            }
        }

        [Fact]
        public void Calibration_ComesFromMachineInfo_OrIsEmptyWhenMissingOrUnreadable()
        {
            using (new GpDataFolder(machineInfo: MachineInfo))
            {
                Assert.Equal(new DateTime(2026, 11, 30, 14, 5, 0), InspectionSystemMonitorBusinessLogic.GetLastCalibrationDate());
                Assert.Equal("Operator A", InspectionSystemMonitorBusinessLogic.GetCalibrationOperator());
                Assert.Equal("Camera replaced", InspectionSystemMonitorBusinessLogic.GetCalibrationReason());
            }

            // A null file means none is written. Both a missing file and an unclosed one give
            // DateTime.MinValue and empty strings rather than an exception.
            foreach (string machineInfo in new[] { null, "<MachineInfo>" })
            {
                using (new GpDataFolder(machineInfo: machineInfo))
                {
                    Assert.Equal(DateTime.MinValue, InspectionSystemMonitorBusinessLogic.GetLastCalibrationDate());
                    Assert.Equal("", InspectionSystemMonitorBusinessLogic.GetCalibrationOperator());
                    Assert.Equal("", InspectionSystemMonitorBusinessLogic.GetCalibrationReason());
                }
            }
        }

        [Fact]
        public async Task WriteInspectionSystemMonitorEntry_SavesThisSystemOnTheServer()
        {
            // The expected names come from the settings, not from the Camera and VideoAdapter Name
            // elements. "Sensor Type" gives the camera, "Framegrabber Name" the video adapter and
            // "DeviceName" the flash controller.
            string visionComponent = Xml("VisionComponent",
                Element("Camera", "Name", "Generic CameraLink Camera"),
                Element("CameraSetting", "ValueName", "Sensor Type", "Value", "Line scan 4k"),
                Element("VideoAdapter", "Name", "Generic Framegrabber Driver"),
                Element("VideoAdapterSetting", "ValueName", "Framegrabber Name", "Value", "Grabber B"),
                Element("FlashControllerSetting", "ValueName", "DeviceName", "Value", "Flash C"));
            // MachineLocation is set on the shared GeneralData instance before the write and comes
            // back as the entry's Location.
            GeneralData.Instance.MachineLocation = "Line 7";

            // The positional arguments are the vision component, communication interface and
            // machine info files, in that order.
            using (GpDataFolder gpData = new GpDataFolder(visionComponent, Xml("CommunicationInterface", Element("PIO", "Name", "PIO A")), MachineInfo))
            using (CpvFixture fixture = new CpvFixture())
            {
                IGenericResponse<bool> response = await fixture.Cpv.InspectionSystemBusinessLogic.WriteInspectionSystemMonitorEntry();

                Assert.True(response.Value);
                InspectionSystemMonitorEntry entry = Assert.Single(fixture.Server.InspectionSystemMonitorEntries);
                Assert.NotEqual(Guid.Empty, entry.GuidKey);
                Assert.Equal(CPVNetwork.GetHostname(), entry.Hostname);
                Assert.Equal(CPVNetwork.GetHostname(), entry.CreateLocation);
                // No logon happens in this test, so the entry carries the server's service account
                // as its credential.
                Assert.Equal(fixture.Server.ServiceAccount, entry.CreateCredential);
                Assert.Equal("Line scan 4k", entry.HwCameraName);
                Assert.Equal("Grabber B", entry.HwVideoAdapterName);
                Assert.Equal("Flash C", entry.HwFlashControllerName);
                Assert.Equal("PIO: PIO A", entry.HwIoCardName);
                Assert.Equal(LabelsByGateway(), entry.IpAddresses.ToDictionary(a => a.Address, a => a.SisUsageType));
                Assert.Equal(new DateTime(2026, 11, 30, 14, 5, 0), entry.LastCalibrationDate);
                Assert.Equal("Operator A", entry.LastCalibrationOperator);
                Assert.Equal("Camera replaced", entry.LastCalibrationReason);
                Assert.Equal(InspectorType.CPV_CLIENT, entry.InspectorType);
                Assert.Equal("Line 7", entry.Location);
                // GpSuiteDataPath is the Config folder under the GP data root that GpDataFolder
                // provides.
                Assert.Equal(System.IO.Path.Combine(gpData.Root, "Config"), entry.GpSuiteDataPath);
                Assert.Equal(CPVBusinessLogic.GetSuiteVersion(), entry.GpSuiteVersion);
            }
        }

        [Fact]
        public async Task WriteInspectionSystemMonitorEntry_NamesTheConfiguredCameraAndAdapter_OrNone()
        {
            string visionComponent = Xml("VisionComponent", Element("Camera", "Name", "Camera A"), Element("Camera", "Name", "Camera B"), Element("VideoAdapter", "Name", "Grabber B"));
            // Without the settings used above, the Camera Name elements are joined with "; ", for
            // example "Camera A; Camera B". With no file, both names are empty strings.
            foreach ((string file, string camera, string adapter) in new[] { (visionComponent, "Camera A; Camera B", "Grabber B"), (null, "", "") })
            {
                using (new GpDataFolder(file))
                using (CpvFixture fixture = new CpvFixture())
                {
                    Assert.True((await fixture.Cpv.InspectionSystemBusinessLogic.WriteInspectionSystemMonitorEntry()).Value);
                    InspectionSystemMonitorEntry entry = Assert.Single(fixture.Server.InspectionSystemMonitorEntries);
                    Assert.Equal(camera, entry.HwCameraName);
                    Assert.Equal(adapter, entry.HwVideoAdapterName);
                }
            }
        }

        [Fact]
        public async Task WriteInspectionSystemMonitorEntry_WithoutACPVBusinessLogic_SavesTheFallbackTypeAndLocation()
        {
            using (new GpDataFolder())
            using (CpvFixture fixture = new CpvFixture())
            {
                // The monitor is built from the existing session with null in place of the
                // CPVBusinessLogic. It then stores RecipeManager as the type and an empty
                // location.
                InspectionSystemMonitorBusinessLogic monitor = new InspectionSystemMonitorBusinessLogic(fixture.Cpv.InspectionSystemBusinessLogic.SessionClientManager, null);

                Assert.True((await monitor.WriteInspectionSystemMonitorEntry()).Value);
                InspectionSystemMonitorEntry entry = Assert.Single(fixture.Server.InspectionSystemMonitorEntries);
                Assert.Equal((InspectorType.RecipeManager, ""), (entry.InspectorType, entry.Location));
            }
        }

        [Fact]
        public async Task WriteInspectionSystemMonitorEntry_WhereNoServerAnswers_IsFalseWithASevereError()
        {
            using (new GpDataFolder())
            using (CPVBusinessLogic cpv = CpvFixture.Connect(CpvFixture.Address, CpvFixture.FreePort))
            {
                // With no server on the port, the write gives false and a SevereError message
                // rather than throwing.
                IGenericResponse<bool> response = await cpv.InspectionSystemBusinessLogic.WriteInspectionSystemMonitorEntry();

                Assert.False(response.Value);
                Assert.Equal(MessageLevel.SevereError, response.HighestMessageLevel);
            }
        }

        [Fact]
        public async Task DeleteInspectionSystemMonitorEntry_RemovesThisHostsEntries()
        {
            using (new GpDataFolder())
            using (CpvFixture fixture = new CpvFixture())
            {
                InspectionSystemMonitorBusinessLogic monitor = fixture.Cpv.InspectionSystemBusinessLogic;
                // Two entries are written before a user logs on. The delete still removes both, so
                // the list ends empty rather than keeping one.
                await monitor.WriteInspectionSystemMonitorEntry();
                await monitor.WriteInspectionSystemMonitorEntry();
                await fixture.Cpv.UserManagementBusinessLogic.LogonAsync("operator", CPVNetwork.GetHostname());

                Assert.True((await monitor.DeleteInspectionSystemMonitorEntry()).Value);
                Assert.Empty(fixture.Server.InspectionSystemMonitorEntries);
            }
        }
    }
}

/*
 * Runs each device family's discovery client against a one-shot UDP responder and checks how the
 * text answers become DiscoveryData fields, and checks the subnet test on address bytes. Discover
 * binds the responder, starts a thread that waits for one search and sends back the given answer,
 * runs the chosen client with a 500 ms wait, then closes the responder and joins the thread before
 * returning the first device found or null. The answer layouts are format strings that the tests
 * fill in or edit, so each case differs from the base answer by only a few lines.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ZenroTix.Tests
{
    /// <summary>
    /// The discovery clients' parsing of answers, and the subnet check. Each client's search goes
    /// from loopback to a responder in this test that answers with the given text; the limited
    /// broadcast comes back to it on this machine.
    /// </summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Every Discover call binds this port and closes it in its finally block, so a later call
        /// can bind it again.
        /// </summary>
        private const int ResponderPort = 45900;

        private static DiscoveryClient.DiscoveryData Discover(DeviceTypes type, string answer, bool byMac = false)
        {
            // Bound to any address, so the client's search reaches it even though it is sent as a
            // broadcast from loopback.
            UdpClient responder = new UdpClient(new IPEndPoint(IPAddress.Any, ResponderPort));
            Thread thread = new Thread(() =>
            {
                try
                {
                    IPEndPoint from = null;
                    // Blocks until one search arrives; from then holds the client's address and
                    // port, and the answer is sent straight back there.
                    responder.Receive(ref from);
                    byte[] bytes = Encoding.ASCII.GetBytes(answer);
                    responder.Send(bytes, bytes.Length, from);
                }
                catch (Exception)
                {
                }
            });
            thread.Start();
            // Port 0 lets the system pick a free local port for the client.
            IPEndPoint local = new IPEndPoint(IPAddress.Loopback, 0);
            DiscoveryClient.DiscoveryData[] found = null;
            try
            {
                switch (type)
                {
                    case DeviceTypes.dtTGS:
                        using (DiscoveryClientTGS c = new DiscoveryClientTGS()) { c.DiscoveryDstPort = ResponderPort; c.Init(local); found = c.DiscoverDevices(500); }
                        break;
                    case DeviceTypes.dtIGS:
                        using (DiscoveryClientIGS c = new DiscoveryClientIGS())
                        {
                            c.DiscoveryDstPort = ResponderPort;
                            c.Init(local);
                            DiscoveryClient.DiscoveryData d = null;
                            // With byMac the lookup goes through FindDeviceWithMacAddress, which
                            // fills d by ref and returns whether a match came back; a miss becomes
                            // a null result, like an empty search.
                            found = !byMac ? c.DiscoverDevices(500) : c.FindDeviceWithMacAddress("02:5a:54:00:00:11", 500, ref d) ? new[] { d } : null;
                        }
                        break;
                    case DeviceTypes.dtIPR:
                        using (DiscoveryClientIPR c = new DiscoveryClientIPR()) { c.DiscoveryDstPort = ResponderPort; c.Init(local); found = c.DiscoverDevices(500); }
                        break;
                    case DeviceTypes.dtIPS:
                        using (DiscoveryClientIPS c = new DiscoveryClientIPS()) { c.DiscoveryDstPort = ResponderPort; c.Init(local); found = c.DiscoverDevices(500); }
                        break;
                }
            }
            finally
            {
                // Closing the responder ends a Receive that is still waiting, for example when the
                // client never searched; the exception that follows is swallowed in the thread, so
                // Join cannot hang.
                responder.Close();
                thread.Join();
            }
            // Only the first device found is checked, and a null array gives null.
            return (found == null) ? null : found[0];
        }

        /// <summary>
        /// The physical address arrives as a hex number; the expected values read it as top nibble,
        /// next nibble, low byte, so 0x110B gives 1.1.11, 0x12A0 gives 1.2.160 and 0x1300 gives
        /// 1.3.0.
        /// </summary>
        private const string TGS = "DISCOVERY_SEARCH_RESPONSE\r\nIpAddr=10.77.0.11\r\nSubnet=255.255.255.0\r\nGateway=10.77.0.1\r\nMacAddr=02:5a:54:00:00:11\r\n" +
            "BaseT=100MBit\r\nFirmware: TGS 3.2 (1.5.7)\r\n{0}Buildnumber:10507\r\nPA 0x110B\r\nDeviceName=Hall North\r\n";
        private const string IGS = "DISCOVERY_SEARCH_RESPONSE\r\nGateway IG/S {0}\r\nFirmware (1.3.9)\r\nState=Run, Mode={0}\r\nIpAddr=10.77.0.11\r\n" +
            "Subnet=255.255.255.0\r\nGateway=10.77.0.1\r\nMacAddr=02:5a:54:00:00:11\r\nBaseT=10MBit\r\nBuildnumber:10309\r\nPA=0x12A0\r\nBusState=Ok\r\n";
        private const string FWU = "FWU_INFO\nFirmware: {0} 2.1.0{1}\nDHCP=off\tIpAddr=10.77.0.11\tSubnet=255.255.255.0\tGateway=10.77.0.1\n" +
            "MacAddr=02:5a:54:00:00:11\nPA={2}\nBuildnumber:20100\nECU=App\n";

        // phy null: the client does not take the answer.
        [Theory]
        [InlineData(DeviceTypes.dtTGS, TGS, "", "1.1.11", "1.5.7", "Hall North")]
        [InlineData(DeviceTypes.dtTGS, TGS, "Mode=Bootloader\r\n", "1.1.11", "1.5.7", "Bootloader")]
        [InlineData(DeviceTypes.dtIGS, IGS, "Application", "1.2.160", "1.3.9", "")]
        [InlineData(DeviceTypes.dtIGS, IGS, "Bootloader", "1.2.160", "1.3.9", "Bootloader")]
        [InlineData(DeviceTypes.dtIPR, FWU, "IPR", "1.3.0", "2.1.0", "")]
        [InlineData(DeviceTypes.dtIPS, FWU, "IPS\tBootloader", "1.3.0", "2.1.0", "Bootloader")]
        [InlineData(DeviceTypes.dtIPS, FWU, "IPR", null, null, null)]
        public void FamilyAnswerIsParsed(DeviceTypes type, string layout, string variant, string phy, string version, string name)
        {
            // The variant is split on a tab: the first part fills {0} and any second part fills
            // {1}, with a tab in front of it, while {2} is always 0x1300. So "IPS\tBootloader"
            // makes the FWU line "Firmware: IPS 2.1.0\tBootloader". In the last case the IPS
            // client is given an IPR answer and must return null.
            string[] parts = variant.Split('\t');
            string answer = string.Format(layout, parts[0], parts.Length > 1 ? "\t" + parts[1] : "", "0x1300");
            DiscoveryClient.DiscoveryData data = Discover(type, answer);
            if (phy == null)
            {
                Assert.Null(data);
                return;
            }
            Assert.Equal(type, data.DeviceType);
            Assert.Equal("10.77.0.11", data.IpAddress);
            Assert.Equal("255.255.255.0", data.SubNetMask);
            Assert.Equal("10.77.0.1", data.Gateway);
            // The answer's MAC is in lower case, and the parsed one is expected in upper case.
            Assert.Equal("02:5A:54:00:00:11", data.MacAddress);
            Assert.Equal(phy, data.PhyAddress);
            Assert.Equal(version, data.FirmwareVersion);
            Assert.Equal(name, data.DeviceName);
            // The bootloader flag is expected exactly in the cases where the name is reported as
            // Bootloader.
            Assert.Equal(name == "Bootloader", data.IsBootloader);
        }

        /// <summary>
        /// Found by MAC, a bootloader's version gets the text after "IG/S " added.
        /// </summary>
        [Fact]
        public void IgsBootloaderVersionByMac()
        {
            // The text fills both IGS slots, so Mode becomes "Bootloader V1.4", which still sets
            // the bootloader flag, and the version gets the text after "IG/S " appended.
            DiscoveryClient.DiscoveryData data = Discover(DeviceTypes.dtIGS, string.Format(IGS, "Bootloader V1.4"), true);
            Assert.True(data.IsBootloader);
            Assert.Equal("1.3.9 Bootloader V1.4", data.FirmwareVersion);
        }

        /// <summary>
        /// An IPR or IPS answer without Subnet, or with PA before it, keeps its whole text as
        /// extended data.
        /// </summary>
        [Theory]
        [InlineData(DeviceTypes.dtIPR, "\tSubnet=255.255.255.0", "")]
        [InlineData(DeviceTypes.dtIPS, "\tSubnet=255.255.255.0", "")]
        [InlineData(DeviceTypes.dtIPR, "DHCP=", "PA=0x1300\nDHCP=")]
        [InlineData(DeviceTypes.dtIPS, "DHCP=", "PA=0x1300\nDHCP=")]
        public void FwuAnswerWithoutSubnetOrWithPaFirst(DeviceTypes type, string oldText, string newText)
        {
            // The first pair of cases drops the tab-led Subnet entry; the second inserts a PA line
            // before DHCP, so PA comes ahead of Subnet. In both cases the MAC is still read.
            string answer = string.Format(FWU, type == DeviceTypes.dtIPR ? "IPR" : "IPS", "", "0x1300").Replace(oldText, newText);
            DiscoveryClient.DiscoveryData data = Discover(type, answer);
            Assert.Equal("02:5A:54:00:00:11", data.MacAddress);
            Assert.Equal(answer, data.ExtendedData);
        }

        [Fact]
        public void MissingKeysLeaveFieldsEmptyAndPlainPhysicalAddressStays()
        {
            // The TGS answer loses its mode slot, its name line and its gateway line; the missing
            // keys leave empty strings, and the hex PA is still turned into 1.1.11.
            DiscoveryClient.DiscoveryData data = Discover(DeviceTypes.dtTGS, TGS.Replace("{0}", "").Replace("DeviceName=Hall North\r\n", "").Replace("Gateway=10.77.0.1\r\n", ""));
            Assert.Equal("", data.DeviceName);
            Assert.Equal("", data.Gateway);
            Assert.Equal("1.1.11", data.PhyAddress);

            // A PA given already as dotted text, 1.1.5, is kept unchanged.
            data = Discover(DeviceTypes.dtIPR, string.Format(FWU, "IPR", "", "1.1.5"));
            Assert.Equal("1.1.5", data.PhyAddress);
        }

        [Theory]
        [InlineData("10.77.0.1", "255.255.255.0", "10.77.0.11", true)]
        [InlineData("10.77.0.1", "255.255.255.0", "10.78.0.13", false)]
        [InlineData("10.77.0.1", "255.255.0.0", "10.77.9.13", true)]
        public void SubnetCheck(string adapter, string mask, string device, bool same)
        {
            Assert.Equal(same, IPAddressUtil.CheckForSameNetworkArea(IPAddress.Parse(adapter).GetAddressBytes(),
                IPAddress.Parse(mask).GetAddressBytes(), IPAddress.Parse(device).GetAddressBytes()));
        }
    }
}

/*
 * Tests CPVNetwork's diagnostic commands (hostname check, ping, traceroute and server detection)
 * by collecting the texts it raises through its Message event. Run covers the commands whose lines
 * are all raised while the call runs. DetectServer instead waits until the stop line of the server
 * check arrives. Head cuts a resource format down to its fixed prefix, so that lines with varying
 * inserted values can still be matched.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using XComCPV.Properties;
using Xunit;

namespace XComCPV.Tests
{
    public class CPVNetworkTests
    {
        /// <summary>
        /// The .invalid domain never resolves, so any command given it takes its failure path.
        /// </summary>
        private const string Unresolvable = "no-such-host.invalid";

        /// <summary>
        ///     The text of a resource line before its first placeholder.
        /// </summary>
        private static string Head(string format)
        {
            // Example: "Started {0} at {1}" gives "Started ". A format with no "{0}" comes back
            // whole, because Split then returns the whole string as the only element.
            return format.Split("{0}")[0];
        }

        /// <summary>
        /// The handler is attached before the job runs, so no line is missed. The lines come back
        /// in the order they were raised, and the network is already disposed by then.
        /// </summary>
        private static List<string> Run(Action<CPVNetwork> job)
        {
            List<string> lines = new List<string>();
            using (CPVNetwork network = new CPVNetwork())
            {
                network.Message += (sender, text) => lines.Add(text);
                job(network);
            }
            return lines;
        }

        private static async Task<List<string>> DetectServer(int port)
        {
            List<string> lines = new List<string>();
            TaskCompletionSource stopped = new TaskCompletionSource();
            using (CPVNetwork network = new CPVNetwork())
            {
                network.Message += (sender, text) =>
                {
                    lines.Add(text);
                    if (text.StartsWith(Head(Resources.Str_InspecSystem_Net_CPVServer_Stop), StringComparison.Ordinal))
                    {
                        // TrySetResult is used rather than SetResult, so that a second matching
                        // line does not throw inside the event handler.
                        stopped.TrySetResult();
                    }
                };
                network.DetectedCrtServer(CpvFixture.Address, port);
                // The wait ends when the stop line arrives, or after 30 seconds, when WaitAsync
                // throws TimeoutException and the test fails.
                await stopped.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }
            return lines;
        }

        [Fact]
        public void GetHostname_IsTheDnsNameOfThisMachine_ResolvedOnce()
        {
            string hostname = CPVNetwork.GetHostname();

            Assert.Equal(Dns.GetHostEntry(Environment.MachineName).HostName, hostname);
            // Assert.Same compares references, so the second call must return the very same string
            // instance, not just an equal one.
            Assert.Same(hostname, CPVNetwork.GetHostname());
        }

        [Fact]
        public void CheckHostname_ReportsOnlyAnotherDnsName_OrTheFailure()
        {
            Assert.Equal(new[] { "Correct DNS Hostname: " + Dns.GetHostEntry("127.0.0.1").HostName + Environment.NewLine },
                         Run(network => network.CheckHostname("127.0.0.1")));
            // The machine's own name in upper case raises no line, so the comparison with the
            // machine's name does not depend on case.
            Assert.Empty(Run(network => network.CheckHostname(CPVNetwork.GetHostname().ToUpperInvariant())));

            string failure = Assert.Single(Run(network => network.CheckHostname(Unresolvable)));
            // An empty second argument leaves only the fixed part of the error text, because the
            // exception message varies. Only that prefix is compared.
            Assert.StartsWith(string.Format(Resources.Str_Errror_ServerSettings_CommandException, "Check Hostname", ""), failure);
        }

        [Fact]
        public void Ping_GivesTheReplyBetweenStartAndStop_OrTheFailure()
        {
            List<string> lines = Run(network => network.Ping("127.0.0.1"));

            // Three lines are expected: start, reply and stop. The failing ping below also has
            // three lines, with the error in the middle and the stop line still raised.
            Assert.Equal(3, lines.Count);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_Ping_Start), lines[0]);
            // The literal \r\n means the reply text must use CR LF line breaks, whatever the
            // platform.
            Assert.Contains("Reply Status: Success\r\nAddress: 127.0.0.1\r\n", lines[1]);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_Ping_Stop), lines[2]);

            lines = Run(network => network.Ping(Unresolvable));

            Assert.Equal(3, lines.Count);
            Assert.StartsWith(string.Format(Resources.Str_Errror_ServerSettings_CommandException, "Ping", ""), lines[1]);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_Ping_Stop), lines[2]);
        }

        [Fact]
        public void Tracert_GivesOneLinePerHopUntilTheDestination()
        {
            List<string> lines = Run(network => network.Tracert("127.0.0.1", 5, 1000));

            // Loopback answers at the first hop, so only one hop line of the five allowed appears.
            // That gives 4 lines: start, hostname, hop and stop.
            Assert.Equal(4, lines.Count);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_Traceroute_Start), lines[0]);
            Assert.Equal("Hostname: 127.0.0.1", lines[1]);
            Assert.StartsWith("HopID = 1, Address = 127.0.0.1, Hostname = " + Dns.GetHostEntry("127.0.0.1").HostName + ",", lines[2]);
            Assert.EndsWith("ReplyStatus = Success", lines[2]);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_Traceroute_Stop), lines[3]);
        }

        [Fact]
        public void Tracert_RefusesHopsOrTimeoutBelowOne_BeforeAnyLine()
        {
            // Both calls throw ArgumentException and the list stays empty, so the arguments are
            // checked before the start line is raised.
            Assert.Empty(Run(network =>
            {
                Assert.Throws<ArgumentException>(() => network.Tracert("127.0.0.1", 0, 1000));
                Assert.Throws<ArgumentException>(() => network.Tracert("127.0.0.1", 1, 0));
            }));
        }

        [Fact]
        public async Task DetectedCrtServer_GivesTheServerAndItsFourServices()
        {
            using (CpvFixture fixture = new CpvFixture())
            {
                List<string> lines = await DetectServer(fixture.Port);

                // The count is 1 start + 1 server line + 5 service replies + 1 stop = 8. The stop
                // line is the last one, since DetectServer stops waiting only once it has been
                // added.
                Assert.Equal(8, lines.Count);
                Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_CPVServer_Start), lines[0]);
                Assert.Equal($"*** CPV Server Start on '127.0.0.1:{fixture.Port}' ***", lines[1]);
                string[] services = { "Server", "User Management Service", "Site Configuration Service", "Inspection System Monitor Service", "Version Control Service" };
                for (int i = 0; i < services.Length; i++)
                {
                    // Each service reply ends in Environment.NewLine, unlike the traceroute lines,
                    // which have no line ending.
                    Assert.Equal("CPV Service: " + services[i] + Environment.NewLine + "Reply Status: SUCCESS" + Environment.NewLine, lines[2 + i]);
                }
            }
        }

        [Fact]
        public async Task DetectedCrtServer_WhereNoServerAnswers_GivesTheFailure()
        {
            List<string> lines = await DetectServer(CpvFixture.FreePort);

            Assert.Equal(4, lines.Count);
            // The four lines are start, server line, failure and stop. The failure must carry the
            // platform's message for a refused connection, so nothing else may answer on FreePort.
            Assert.Equal(string.Format(Resources.Str_Errror_ServerSettings_CommandException, "CPV Server", new SocketException((int)SocketError.ConnectionRefused).Message), lines[2]);
            Assert.StartsWith(Head(Resources.Str_InspecSystem_Net_CPVServer_Stop), lines[3]);
        }
    }
}

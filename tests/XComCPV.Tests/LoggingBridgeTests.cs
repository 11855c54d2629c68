/*
 * Checks that log calls made through the CPV library's logging interface reach the host's
 * LogManager. Writer is pointed at a StringWriter so the test can read every formatted line. The
 * constructor and Dispose put the process-wide writer and threshold back to their defaults (Info),
 * so each test starts the same way.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using XCore.Logging;
using Xunit;
using CpvLevel = Obletra.CPV.Core.Log.Interf.Level;
using CpvLogEntry = Obletra.CPV.Core.Log.Interf.LogEntry;

namespace XComCPV.Tests
{
    public sealed class LoggingBridgeTests : IDisposable
    {
        private readonly StringWriter _log = new StringWriter();

        public LoggingBridgeTests()
        {
            LogManager.Writer = _log;
            LogManager.Threshold = Level.Info;
        }

        public void Dispose()
        {
            LogManager.Writer = Console.Error;
            LogManager.Threshold = Level.Info;
        }

        [Fact]
        public async Task LibraryLogCalls_ReachTheHostLog_WithNamedValues_AndTraceOnlyWhenEnabled()
        {
            new LogManagerAdapter().AddNamedValue("Station", "Line 7");
            using (CPVBusinessLogic cpv = CpvFixture.Connect(CpvFixture.Address, CpvFixture.FreePort))
            {
                // No server runs on FreePort, so this call fails and an ERROR line naming
                // SocketException is expected from the XComCPV logger.
                await cpv.RecipeVersionControlBusinessLogic.FindVersionContainerAsync("Recipe", 1, "", "Bottle", false);
                using (CPVNetwork network = new CPVNetwork())
                {
                    network.Ping("no-such-host.invalid");
                }

                string log = _log.ToString();
                Assert.Contains("ERROR [XComCPV] " + typeof(SocketException).FullName, log);
                // The level is padded to five characters, so "WARN" is followed by two spaces.
                // Assert.Single requires the failed ping to be logged exactly once at that level.
                string warning = Assert.Single(log.Split(Environment.NewLine), l => l.Contains(" WARN  [XComCPV] "));
                Assert.Contains("The command 'Ping' failed", warning);
                Assert.Contains("{Station=Line 7}", warning);
                // After the named values, " | " introduces the exception's full type name and its
                // message.
                Assert.Contains("} | " + typeof(PingException).FullName + ": ", warning);
                // At the Info threshold the library's trace calls write nothing.
                Assert.DoesNotContain("TRACE", log);

                LogManager.Threshold = Level.Trace;
                await cpv.RecipeVersionControlBusinessLogic.FindVersionContainerAsync("Recipe", 1, "", "Bottle", false);
                Assert.Contains("TRACE [XComCPV] Entering ", _log.ToString());
            }
        }

        [Fact]
        public void LogAdapter_MapsEachLevelByName_AndFormatsTheMessageParameters()
        {
            LogManager.Threshold = Level.Trace;
            LogAdapter adapter = new LogAdapter();
            foreach (CpvLevel level in Enum.GetValues<CpvLevel>())
            {
                adapter.Log(new CpvLogEntry { Level = level, Message = "{0} entry", MessageParams = new object[] { level } });
            }

            // Substring(24) drops the 23-character timestamp and its following space. Splitting at
            // " {" drops any named values. For a level named Warn this leaves "WARN  [XComCPV]
            // Warn entry". The expected lines follow CpvLevel's declared order, so each CPV level
            // must map to the host level of the same name.
            Assert.Equal(Enum.GetNames<CpvLevel>().Select(n => $"{n.ToUpperInvariant(),-5} [XComCPV] {n} entry"),
                         _log.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Substring(24).Split(" {")[0]));
        }
    }
}

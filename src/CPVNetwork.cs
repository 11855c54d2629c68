/*
 * Runs network diagnostics and reports every result as text through the Message event instead of
 * return values: a DNS host name lookup, ping, traceroute, and a reachability check of the CPV
 * server followed by its sub-services. Ping, traceroute and the server check each send a start
 * message, their results, and a stop message from a finally block. These three catch their own
 * exceptions, log them as warnings through the static logger and echo them as messages. The cached
 * host name is static and guarded by a lock, so all instances share it. Disposing only sets a
 * flag, which the traceroute loop reads between hops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obletra.CPV.Core.Model;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;
using Obletra.CPV.Service.SiteConfiguration.Interf;
using XComFileSystem.GeneralConfig;
using XComFileSystem.RecipeConfig;
using XComSystemManaged;

namespace XComCPV
{
    public class CPVNetwork : IDisposable
    {
        #region Fields
        /// <summary>
        /// Cached DNS host name shared by all instances; once set it is returned without another
        /// lookup.
        /// </summary>
        private static string _dnsHostname;
        #endregion Fields

        #region Properties
        public event EventHandler<string> Message;
        #region IDisposable Support
        /// <summary>
        /// Set by Dispose and polled by the traceroute loop, so disposing from another thread ends
        /// a running trace after its current hop.
        /// </summary>
        private bool disposedValue;
        #endregion IDisposable Support
        #endregion Properties

        #region Constructors
        /// <summary>
        ///     Constructor
        /// </summary>
        public CPVNetwork()
        {
        }
        #endregion Constructors

        #region IDisposable Support
        protected virtual void Dispose(bool disposing)
        {
            // No resources are held here, so disposing only marks the instance; repeated calls do
            // nothing further.
            if (!this.disposedValue)
            {
                this.disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion IDisposable Support

        #region SendLogMessage
        /// <summary>
        ///     Implement to raise <see cref="Message" /> event with given text.
        /// </summary>
        /// <param name="text">Text of the fired event.</param>
        protected void OnMessage(string text)
        {
            // With no subscribers this is a no-op; handlers run synchronously on the calling
            // thread, so slow handlers delay the diagnostics.
            Message?.Invoke(this, text);
        }
        #endregion SendLogMessage

        #region GetHostname
        public static string GetHostname()
        {
            // The lock lets only one thread perform the lookup and fill the cache.
            lock (_dnsHostnameLock)
            {
                // Any non-null value is kept for the process lifetime, including the fallback
                // machine name stored when DNS failed.
                if (_dnsHostname != null)
                {
                    return _dnsHostname;
                }

                try
                {
                    // The machine name is stored first so that a failing DNS lookup on the next
                    // line still leaves it cached, e.g. "PC01" stays "PC01" instead of becoming a
                    // fully qualified name.
                    _dnsHostname = System.Environment.MachineName;
                    _dnsHostname = System.Net.Dns.GetHostEntry(_dnsHostname).HostName;

                }
                catch (Exception) { }

                // Stays null only if reading the machine name itself threw; a later call then
                // retries.
                return _dnsHostname;
            }
        }
        #endregion GetHostname

        #region CheckHostname
        public void CheckHostname(string hostname)
        {
            try
            {
                // Resolves the given name and compares case-insensitively; a message is raised
                // only when DNS returns a different canonical name, so a matching name is silent.
                string fHostname = System.Net.Dns.GetHostEntry(hostname).HostName;
                if (!fHostname.Equals(hostname, StringComparison.OrdinalIgnoreCase))
                {
                    OnMessage("Correct DNS Hostname: " + fHostname + Environment.NewLine);
                }
            }
            catch (Exception e)
            {
                // Lookup failures are logged and reported but not rethrown.
                _logger.Warn(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Check Hostname", e.Message), e);
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Check Hostname", e.Message));
            }


        }
        #endregion CheckHostname

        #region Ping
        public void Ping(string hostname)
        {
            // Both the start and the stop messages format this same timestamp.
            DateTime start = DateTime.Now;
            OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_Ping_Start, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            Ping pinger = new Ping();
            try
            {
                // Blocks the caller until a reply arrives or the send times out.
                PingReply reply = pinger.Send(hostname);
                // Options can be null on a reply, hence the null-conditional access for TTL and
                // fragment flag below.
                if (reply.Status == IPStatus.Success)
                {
                    OnMessage(string.Format("Hostname: {0}\r\nReply Status: {1}\r\nAddress: {2}\r\nRoundTrip time: {3}\r\nTime to live: {4}\r\nDon't fragment: {5}\r\nBuffer size: {6}",
                        hostname,
                        reply.Status,
                        reply.Address,
                        reply.RoundtripTime,
                        reply.Options?.Ttl,
                        reply.Options?.DontFragment,
                        reply.Buffer.Length));
                }
                else
                {
                    // Non-success replies, such as a timeout, report only the status.
                    OnMessage(string.Format("Hostname: {0}\r\nStatus: {1}", hostname, reply.Status));
                }
            }
            catch (Exception e)
            {
                _logger.Warn(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Ping", e.Message), e);
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Ping", e.Message));
            }
            finally
            {
                // Disposed in finally so the pinger is released on success and on exception before
                // the stop message is sent.
                pinger.Dispose();
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_Ping_Stop, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            }
        }
        #endregion Ping

        #region Traceroute
        public void Tracert(string hostname, int maxHops, int timeout)
        {
            // Argument checks throw before the try block, so invalid input reaches the caller
            // instead of becoming a message.
            if (maxHops < 1)
            {
                throw new ArgumentException("Max hops can't be lower than 1.");
            }

            if (timeout < 1)
            {
                throw new ArgumentException("Timeout value must be higher than 0.");
            }

            DateTime start = DateTime.Now;
            OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_Traceroute_Start, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            OnMessage("Hostname: " + hostname);
            Ping pinger = new Ping();
            try
            {
                // Starts at TTL 1 with fragmentation disabled; each router on the path decrements
                // TTL and, on reaching zero, answers with its own address, which identifies that
                // hop.
                PingOptions pingerOptions = new PingOptions(1, true);
                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();

                PingReply reply;
                // Repeats until disposed, until the destination replies with Success, or until TTL
                // exceeds maxHops; e.g. maxHops 3 with the target five hops away sends TTL 1, 2
                // and 3, then stops when TTL becomes 4.
                do
                {
                    stopWatch.Start();
                    // A one-byte payload is enough, since only the reply source and status matter.
                    reply = pinger.Send(hostname, timeout, new byte[1], pingerOptions);
                    stopWatch.Stop();

                    string hostResolved = string.Empty;
                    // Address is null when no hop answered within the timeout, reported as "N/A".
                    if (reply.Address != null)
                    {
                        try
                        {
                            // Reverse lookup of the hop; a SocketException leaves the name empty
                            // and the trace continues.
                            hostResolved = Dns.GetHostEntry(reply.Address).HostName;
                        }
                        catch (SocketException)
                        {
                        }
                    }

                    string address = reply.Address == null ? "N/A" : reply.Address.ToString();

                    // HopID is the TTL this probe was sent with, read before the increment below.
                    OnMessage(string.Format("HopID = {0}, Address = {1}, Hostname = {2}, ReplyTime = {3}, ReplyStatus = {4}", pingerOptions.Ttl, address, hostResolved, stopWatch.ElapsedMilliseconds, reply.Status));

                    pingerOptions.Ttl++;

                    // Reset so each hop's reply time is measured on its own.
                    stopWatch.Reset();
                } while (!this.disposedValue && reply.Status != IPStatus.Success && pingerOptions.Ttl <= maxHops);
            }
            catch (Exception e)
            {
                _logger.Warn(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Traceroute", e.Message), e);
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "Traceroute", e.Message));
            }
            finally
            {
                pinger.Dispose();
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_Traceroute_Stop, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            }
        }
        #endregion Traceroute

        #region CPVServer
        /// <summary>
        /// </summary>
        /// <param name="address">Address of the CPV server.</param>
        /// <param name="port">Port of the CPV server.</param>
        public async void DetectedCrtServer(string address, int port)
        {
            DateTime start = DateTime.Now;
            OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_CPVServer_Start, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            OnMessage($"*** CPV Server Start on '{address}:{port}' ***");

            // A fresh client per call, disposed in finally whatever the outcome.
            CPVBusinessLogic cpv = new CPVBusinessLogic();

            try
            {
                cpv.Init(GeneralData.Instance, InspectorTypes.CPV_CLIENT, address, port);

                string feedback = "CPV Client network test from " + Environment.MachineName;

                // The same feedback text and 5000 argument are used for every service pinged
                // below.
                var response = await cpv.CPVServerBusinessLogic.PingServiceAsync(feedback, 5000).ConfigureAwait(true);

                // Reports SUCCESS only when the highest message level is Success; any other level
                // prints ERROR.
                string text = "CPV Service: Server" + Environment.NewLine + "Reply Status: " + (response.HighestMessageLevel == MessageLevel.Success ? "SUCCESS" : "ERROR") + Environment.NewLine;
                // Message texts are appended only for non-success replies, with their arguments
                // formatted into the text when present.
                if (response.AnyNonSuccessMessageID)
                {
                    foreach (Obletra.CPV.Core.Model.Service.IMessage msg in response.Messages)
                    {
                        text += msg.Arguments.Count > 0 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, msg.Text, msg.Arguments.ToArray()) : msg.Text;
                    }
                }
                OnMessage(text);


                // Sub-services are pinged only when the server reply carried no non-success
                // message IDs.
                if (!response.AnyNonSuccessMessageID)
                {
                    // UMS
                    Dictionary<string, IGrpcSessionClient> services = new Dictionary<string, IGrpcSessionClient>
                {
                    {"User Management Service",  cpv.UserManagementBusinessLogic},
                    {"Site Configuration Service", cpv.SiteConfigurationBusinessLogic},
                    {"Inspection System Monitor Service", cpv.InspectionSystemBusinessLogic},
                    {"Version Control Service", cpv.RecipeVersionControlBusinessLogic},
                };

                    foreach (var item in services)
                    {
                        string readableName = item.Key;
                        var client = item.Value;

                        // A null client produces a "Client not available" message instead of a
                        // ping.
                        if (client != null)
                        {
                            // Each service is awaited in turn, so services are checked one after
                            // another, never in parallel.
                            response = await client.PingServiceAsync(feedback, 5000).ConfigureAwait(true);
                            text = "CPV Service: " + readableName + Environment.NewLine + "Reply Status: " + (response.HighestMessageLevel == MessageLevel.Success ? "SUCCESS" : "ERROR") + Environment.NewLine;
                            if (response.AnyNonSuccessMessageID)
                            {
                                foreach (Obletra.CPV.Core.Model.Service.IMessage msg in response.Messages)
                                {
                                    text += msg.Arguments.Count > 0 ? string.Format(System.Globalization.CultureInfo.CurrentCulture, msg.Text, msg.Arguments.ToArray()) : msg.Text;
                                }
                            }
                        }
                        else
                        {
                            text = "CPV Service: " + readableName + Environment.NewLine + "Client not available" + Environment.NewLine;
                        }
                        OnMessage(text);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception from any service ping skips the remaining services and lands here.
                _logger.Warn(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "CPV Server", e.Message), e);
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_Errror_ServerSettings_CommandException, "CPV Server", e.Message));
            }
            finally
            {
                cpv.Dispose();
                OnMessage(string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.Str_InspecSystem_Net_CPVServer_Stop, start.ToString(System.Globalization.CultureInfo.CurrentCulture)));
            }
        }
        #endregion CPVServer

        #region Logger
        /// <summary>
        /// Static logger shared by all instances, routed through LogAdapter.
        /// </summary>
        private static Obletra.CPV.Core.Log.Interf.ILog _logger = new LogAdapter();
        /// <summary>
        /// Static and readonly, so one lock object guards the hostname cache for the whole process.
        /// </summary>
        private static readonly object _dnsHostnameLock = new object();
        #endregion Logger
    }
}

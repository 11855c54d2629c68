// Stand-in for the CPV server. It runs in the host's process: started at an address and port, it
// is reached by the clients whose init context names that address and port. It keeps everything in
// memory, and what crosses between client and server is a copy, as over a wire. This part holds
// ping, user management and the inspection system monitor; CpvServer.VersionControl.cs holds
// version control.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;

namespace Obletra.CPV.Server
{
    public partial class CpvServer : IDisposable
    {
        #region Fields
        private static readonly ConcurrentDictionary<string, CpvServer> _servers = new ConcurrentDictionary<string, CpvServer>();
        private readonly string _endpoint;
        private readonly object _sync = new object();
        private readonly Dictionary<Guid, UserSessionContext> _sessions = new Dictionary<Guid, UserSessionContext>();
        private readonly List<InspectionSystemMonitorEntry> _monitorEntries = new List<InspectionSystemMonitorEntry>();
        #endregion Fields

        #region Start and stop
        private CpvServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        ///     Starts a server at the address and port; throws when one runs there already.
        /// </summary>
        public static CpvServer Start(string address, int port)
        {
            CpvServer server = new CpvServer(Endpoint(address, port));
            if (!_servers.TryAdd(server._endpoint, server))
            {
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            }
            return server;
        }

        internal static CpvServer Find(string address, int port)
        {
            return _servers.TryGetValue(Endpoint(address, port), out CpvServer server) ? server : null;
        }

        private static string Endpoint(string address, int port)
        {
            return address.ToLowerInvariant() + ":" + port;
        }

        public void Dispose()
        {
            _servers.TryRemove(_endpoint, out _);
        }
        #endregion Start and stop

        #region Properties
        /// <summary>
        ///     Logon name of the account that inspection systems log on with as a service.
        /// </summary>
        public string ServiceAccount { get; set; } = "InspectionSystemService";

        /// <summary>
        ///     A copy of the stored inspection system monitor entries.
        /// </summary>
        public IList<InspectionSystemMonitorEntry> InspectionSystemMonitorEntries
        {
            get
            {
                lock (_sync)
                {
                    return Wire.Copy(_monitorEntries);
                }
            }
        }
        #endregion Properties

        #region Execute
        /// <summary>
        ///     Runs one call, one at a time, and returns a copy of its value. What the call throws
        ///     comes back as a ServiceError message.
        /// </summary>
        internal IGenericResponse<T> Execute<T>(Func<CpvServer, IGenericResponse<T>> call)
        {
            lock (_sync)
            {
                try
                {
                    IGenericResponse<T> response = call(this);
                    response.Value = Wire.Copy(response.Value);
                    return response;
                }
                catch (Exception e)
                {
                    GenericResponse<T> failed = new GenericResponse<T>();
                    failed.Messages.Add(new Message { ID = MessageID.ServiceError, Level = MessageLevel.SYSTEM_ERROR, Text = e.Message, Details = e.ToString() });
                    return failed;
                }
            }
        }

        private static void Refuse<T>(GenericResponse<T> response, MessageID id, string format, params object[] args)
        {
            response.Messages.Add(new Message { ID = id, Level = MessageLevel.SevereError, Text = string.Format(format, args) });
        }

        private static Guid Key(Guid key)
        {
            return key == Guid.Empty ? Guid.NewGuid() : key;
        }

        internal IGenericResponse<string> Ping(string service, string feedback)
        {
            return new GenericResponse<string> { Value = service + ": " + feedback };
        }
        #endregion Execute

        #region User management
        internal IGenericResponse<IUserSessionContext> Logon(string logonName, string location)
        {
            GenericResponse<IUserSessionContext> response = new GenericResponse<IUserSessionContext>();
            if (string.IsNullOrEmpty(logonName))
            {
                Refuse(response, MessageID.InvalidArgument, "A logon name is required.");
            }
            else
            {
                UserSessionContext session = new UserSessionContext { SessionKey = Guid.NewGuid(), LogonName = logonName, Location = location };
                _sessions.Add(session.SessionKey, session);
                response.Value = session;
            }
            return response;
        }

        internal IGenericResponse<bool> Logout(IUserSessionContext session)
        {
            GenericResponse<bool> response = new GenericResponse<bool>();
            if (OpenSession(session, response) != null)
            {
                response.Value = _sessions.Remove(session.SessionKey);
            }
            return response;
        }

        /// <summary>
        ///     The open session the caller names, else null with a SessionInvalid message.
        /// </summary>
        private UserSessionContext OpenSession<T>(IUserSessionContext session, GenericResponse<T> response)
        {
            if (session != null && _sessions.TryGetValue(session.SessionKey, out UserSessionContext open))
            {
                return open;
            }
            Refuse(response, MessageID.SessionInvalid, "No user is logged on with this session.");
            return null;
        }
        #endregion User management

        #region Inspection system monitor
        internal IGenericResponse<IList<InspectionSystemMonitorEntry>> SaveInspectionSystemMonitorEntries(IUserSessionContext session, IList<InspectionSystemMonitorEntry> entries, bool replaceHostEntries)
        {
            GenericResponse<IList<InspectionSystemMonitorEntry>> response = new GenericResponse<IList<InspectionSystemMonitorEntry>>();
            if (OpenSession(session, response) != null)
            {
                if (replaceHostEntries)
                {
                    _monitorEntries.RemoveAll(stored => entries.Any(e => e.Hostname == stored.Hostname));
                }
                foreach (InspectionSystemMonitorEntry entry in entries)
                {
                    entry.GuidKey = Key(entry.GuidKey);
                    _monitorEntries.RemoveAll(stored => stored.GuidKey == entry.GuidKey);
                    _monitorEntries.Add(entry);
                }
                response.Value = entries;
            }
            return response;
        }

        internal IGenericResponse<bool> DeleteInspectionSystemMonitorEntries(IUserSessionContext session, string predicate, object[] parameters)
        {
            GenericResponse<bool> response = new GenericResponse<bool>();
            if (OpenSession(session, response) != null)
            {
                List<InspectionSystemMonitorEntry> matched = _monitorEntries.AsQueryable().Where(predicate, parameters).ToList();
                _monitorEntries.RemoveAll(matched.Contains);
                response.Value = matched.Count > 0;
            }
            return response;
        }
        #endregion Inspection system monitor
    }

    /// <summary>
    ///     Copies a value as a wire would: whole object graphs, back-references included.
    /// </summary>
    internal static class Wire
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions { ReferenceHandler = ReferenceHandler.Preserve };

        internal static T Copy<T>(T value)
        {
            if (value is null)
            {
                return value;
            }
            Type type = value.GetType();
            return (T)JsonSerializer.Deserialize(JsonSerializer.Serialize(value, type, _options), type, _options);
        }
    }
}

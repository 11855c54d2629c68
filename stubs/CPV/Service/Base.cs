// Stand-in for the CPV framework's client base (Obletra.CPV.Service.Base.Grpc.Client): the session
// client manager, the session client base the service clients share, and their channel to the CPV
// server. The channel reaches the in-process stand-in server (Obletra.CPV.Server.CpvServer)
// started at the init context's address and port; where none is, every call throws as a refused
// connection does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Server;

namespace Obletra.CPV.Service.Base.Grpc.Client
{
    public interface IGrpcSessionClient
    {
        Task<IGenericResponse<string>> PingServiceAsync(string feedback, int timeout);
    }

    public interface IGrpcClientInitContext
    {
        string Address { get; }
        int Port { get; }
    }

    public class GrpcClientInitContext : IGrpcClientInitContext
    {
        public GrpcClientInitContext(string address, int port)
        {
            Address = address;
            Port = port;
        }

        public string Address { get; }
        public int Port { get; }
    }

    public interface IUserSessionContext
    {
        Guid SessionKey { get; }
        string LogonName { get; }
        string Location { get; }
    }

    public class UserSessionContext : IUserSessionContext
    {
        public Guid SessionKey { get; set; }
        public string LogonName { get; set; }
        public string Location { get; set; }
    }

    public interface IGrpcSessionClientManager
    {
        IGrpcClientInitContext InitContext { get; }
        ILogManager LogManager { get; }

        /// <summary>
        ///     The operator's session, used by every client of this manager.
        /// </summary>
        IUserSessionContext UserSessionContext { get; set; }

        void Register(IGrpcSessionClient client);

        /// <summary>
        ///     The first registered client that is a T, else null.
        /// </summary>
        T Get<T>() where T : class;
    }

    public class GrpcSessionClientManager : IGrpcSessionClientManager, IDisposable
    {
        private readonly List<IGrpcSessionClient> _clients = new List<IGrpcSessionClient>();

        public GrpcSessionClientManager(IGrpcClientInitContext initContext, ILogManager logManager)
        {
            InitContext = initContext;
            LogManager = logManager;
        }

        public IGrpcClientInitContext InitContext { get; }
        public ILogManager LogManager { get; }
        public IUserSessionContext UserSessionContext { get; set; }

        public void Register(IGrpcSessionClient client)
        {
            _clients.Add(client);
        }

        public T Get<T>() where T : class
        {
            return _clients.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        ///     Closes every registered client.
        /// </summary>
        public void Dispose()
        {
            foreach (IDisposable client in _clients.OfType<IDisposable>())
            {
                client.Dispose();
            }
            _clients.Clear();
            UserSessionContext = null;
        }
    }

    public enum ResponseType
    {
        Unhandled
    }

    public class GrpcClientResponseEventArgs : EventArgs
    {
        public MessageID MessageID { get; set; }
        public ResponseType ResponseType { get; set; }
        public object Response { get; set; }
    }

    /// <summary>
    ///     The channel of one service to the CPV server.
    /// </summary>
    public abstract class GrpcServiceClient
    {
        private readonly string _serviceName;
        private IGrpcClientInitContext _initContext;
        private Func<GrpcClientResponseEventArgs, Task> _onUnhandledResponse;

        protected GrpcServiceClient(string serviceName)
        {
            _serviceName = serviceName;
        }

        internal void Open(IGrpcClientInitContext initContext, Func<GrpcClientResponseEventArgs, Task> onUnhandledResponse)
        {
            _initContext = initContext;
            _onUnhandledResponse = onUnhandledResponse;
        }

        public Task<IGenericResponse<string>> PingServiceAsync(string feedback, int timeout)
        {
            return CallAsync(server => server.Ping(_serviceName, feedback), timeout);
        }

        /// <summary>
        ///     Runs the call on the server, waiting at most timeout milliseconds. A response with a
        ///     non-success message is also raised as unhandled when raiseUnhandledResponseErrorCodes
        ///     is set.
        /// </summary>
        protected async Task<IGenericResponse<T>> CallAsync<T>(Func<CpvServer, IGenericResponse<T>> call, int? timeout = null, bool raiseUnhandledResponseErrorCodes = true)
        {
            CpvServer server = CpvServer.Find(_initContext.Address, _initContext.Port);
            if (server == null)
            {
                throw new SocketException((int)SocketError.ConnectionRefused);
            }

            Task<IGenericResponse<T>> pending = Task.Run(() => server.Execute(call));
            IGenericResponse<T> response = timeout.HasValue ? await pending.WaitAsync(TimeSpan.FromMilliseconds(timeout.Value)).ConfigureAwait(false) : await pending.ConfigureAwait(false);

            if (raiseUnhandledResponseErrorCodes && response.AnyNonSuccessMessageID)
            {
                await _onUnhandledResponse(new GrpcClientResponseEventArgs
                {
                    MessageID = response.Messages.First(m => m.ID != MessageID.Ok).ID,
                    ResponseType = ResponseType.Unhandled,
                    Response = response
                }).ConfigureAwait(false);
            }
            return response;
        }
    }

    /// <summary>
    ///     What the service clients share: their channel, session, logger and manager.
    /// </summary>
    public abstract class GrpcSessionClient<TClient> : IGrpcSessionClient, IDisposable where TClient : GrpcServiceClient, new()
    {
        private readonly IUserSessionContext _sessionContext;

        #region Events
        /// <summary>
        ///     Raised for each response passed to <see cref="OnResponseAsync" />.
        /// </summary>
        public event EventHandler<GrpcClientResponseEventArgs> ResponseReceived;
        #endregion Events

        #region Constructors
        protected GrpcSessionClient(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext)
        {
            _sessionContext = sessionContext;
            Logger = logManager.GetLogger(GetType().FullName);
            Client = new TClient();
            Client.Open(initContext, OnResponseAsync);
        }

        /// <summary>
        ///     Registers this client with the manager and uses the manager's session.
        /// </summary>
        protected GrpcSessionClient(IGrpcSessionClientManager manager)
            : this(manager.LogManager, manager.InitContext, null)
        {
            SessionClientManager = manager;
            manager.Register(this);
        }
        #endregion Constructors

        #region Properties
        public bool IsInit => Client != null;
        public TClient Client { get; private set; }
        public IUserSessionContext UserSessionContext => SessionClientManager != null ? SessionClientManager.UserSessionContext : _sessionContext;
        public IGrpcSessionClientManager SessionClientManager { get; }
        protected ILog Logger { get; }
        #endregion Properties

        #region Members
        public Task<IGenericResponse<string>> PingServiceAsync(string feedback, int timeout)
        {
            return Client.PingServiceAsync(feedback, timeout);
        }

        protected internal Task OnResponseAsync(GrpcClientResponseEventArgs args)
        {
            ResponseReceived?.Invoke(this, args);
            return Task.CompletedTask;
        }

        /// <summary>
        ///     Closes the channel.
        /// </summary>
        public void Dispose()
        {
            Client = null;
        }
        #endregion Members
    }

    /// <summary>
    ///     The channel to the CPV server itself.
    /// </summary>
    public class ServerGrpcClient : GrpcServiceClient
    {
        public ServerGrpcClient() : base("CPV Server")
        {
        }
    }

    public class ServerGrpcSessionClient : GrpcSessionClient<ServerGrpcClient>
    {
        public ServerGrpcSessionClient(IGrpcSessionClientManager manager) : base(manager)
        {
        }
    }
}

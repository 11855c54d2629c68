// Stand-in for the CPV framework's user management client
// (Obletra.CPV.Service.UserManagement.Grpc.Client): logon of an operator or of the inspection
// system's service account, and logout, on the stand-in CPV server.
using System;
using System.Threading.Tasks;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;

namespace Obletra.CPV.Service.UserManagement.Grpc.Client
{
    public class UserManagementGrpcClient : GrpcServiceClient
    {
        public UserManagementGrpcClient() : base("User Management")
        {
        }

        public Task<IGenericResponse<IUserSessionContext>> LogonAsync(string logonName, string location)
        {
            return CallAsync(server => server.Logon(logonName, location));
        }

        public Task<IGenericResponse<IUserSessionContext>> LogonServiceAsync(string location)
        {
            return CallAsync(server => server.Logon(server.ServiceAccount, location));
        }

        public Task<IGenericResponse<bool>> LogoutAsync(IUserSessionContext session)
        {
            return CallAsync(server => server.Logout(session));
        }
    }

    public class UserManagementGrpcSessionClient : GrpcSessionClient<UserManagementGrpcClient>
    {
        public UserManagementGrpcSessionClient(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext)
            : base(logManager, initContext, sessionContext)
        {
        }

        public UserManagementGrpcSessionClient(IGrpcSessionClientManager manager) : base(manager)
        {
        }

        /// <summary>
        ///     Logon name of the last account logged on through this client.
        /// </summary>
        public string LastUserAccountLogonName { get; private set; }

        /// <summary>
        ///     "name@location" of the last account logged on through this client.
        /// </summary>
        public string LastUserAccountCredentials { get; private set; }

        /// <summary>
        ///     Logs an operator on; the session becomes the manager's, so every client uses it.
        /// </summary>
        public async Task<IGenericResponse<IUserSessionContext>> LogonAsync(string logonName, string location)
        {
            IGenericResponse<IUserSessionContext> response = await Remember(Client.LogonAsync(logonName, location)).ConfigureAwait(false);
            if (response.Value != null && SessionClientManager != null)
            {
                SessionClientManager.UserSessionContext = response.Value;
            }
            return response;
        }

        /// <summary>
        ///     Logs the server's service account on, for this client's own use.
        /// </summary>
        public Task<IGenericResponse<IUserSessionContext>> LogonServiceAsync(string location)
        {
            return Remember(Client.LogonServiceAsync(location));
        }

        private async Task<IGenericResponse<IUserSessionContext>> Remember(Task<IGenericResponse<IUserSessionContext>> logon)
        {
            IGenericResponse<IUserSessionContext> response = await logon.ConfigureAwait(false);
            if (response.Value != null)
            {
                LastUserAccountLogonName = response.Value.LogonName;
                LastUserAccountCredentials = response.Value.LogonName + "@" + response.Value.Location;
            }
            return response;
        }
    }
}

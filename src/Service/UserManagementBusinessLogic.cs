/*
 * Adds to the user management session client a logon of this inspection system as a service. The
 * logon is sent under the value of CPVNetwork.GetHostname(). Every exception from that call is
 * caught, logged and turned into a severe-error message on the returned response. The only case
 * that throws to the caller is a client that is not yet initialized. CPVBusinessLogic.Init builds
 * this class from its shared session client manager.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.UserManagement.Grpc.Client;

namespace XComCPV.Service
{
    //------------------------------------------------------------------------
    // class UserManagementBusinessLogic
    //------------------------------------------------------------------------
    public class UserManagementBusinessLogic : UserManagementGrpcSessionClient
    {
        //====================================================================
        // Constructor/destructor
        //====================================================================

        public UserManagementBusinessLogic(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext) :
            base(logManager, initContext, sessionContext)
        {
        }

        /// <summary>
        /// CPVBusinessLogic.Init calls this constructor, passing its shared session client manager
        /// and itself.
        /// </summary>
        public UserManagementBusinessLogic(IGrpcSessionClientManager manager, CPVBusinessLogic businessLogic) :
            base(manager)
        {
        }

        //=====================================================================
        // LogonAsInspectionSystemServiceAsync
        //   Logs this inspection system on as the server's service account;
        //   LastUserAccountLogonName then holds the account's name
        //=====================================================================
        public async Task<IGenericResponse<IUserSessionContext>> LogonAsInspectionSystemServiceAsync()
        {
            // The guard keeps the reflection-built trace text from being made when tracing is off.
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(
                    $"Entering {MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}" +
                    $"({MethodBase.GetCurrentMethod().GetGenericArguments().Select(x => x.Name + ",")})");
            }

            // Unlike logon failures, which go into the response, an uninitialized client is
            // reported by throwing.
            if (!IsInit)
            {
                throw new ApplicationException("The business logic is not initialized");
            }

            // Starts as an empty response so the catch block has a Messages list to add to when
            // the awaited call throws before assigning.
            IGenericResponse<IUserSessionContext> response = new GenericResponse<IUserSessionContext>();
            try
            {
                // ConfigureAwait(true) resumes on the captured context after the await.
                response = await LogonServiceAsync(CPVNetwork.GetHostname()).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                // Callers find the failure by checking Messages for MessageID.Exception, since
                // nothing is rethrown.
                response.Messages.Add(new Message()
                {
                    ID = MessageID.Exception,
                    Level = MessageLevel.SevereError,
                    Text = ex.ToString()
                });
            }
            finally
            {
                // The exit trace is written on both the success path and the caught-exception
                // path.
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(
                        $"Exiting {MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}" +
                        $"({MethodBase.GetCurrentMethod().GetGenericArguments().Select(x => x.Name + ",")})");
                }
            }

            return response;
        }
    }
}

using System;
using System.Reflection;
using Obletra.CPV.Core.Model;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.SiteConfiguration.Grpc.Client;
using XComCPV.Service;
using XComFileSystem.GeneralConfig;

namespace XComCPV
{
    /// <summary>
    /// The entry of the host program: Init opens the session client manager for the CPV server
    /// and creates the clients of its services; Dispose closes them.
    /// </summary>
    public class CPVBusinessLogic : IDisposable
    {
        #region Fields
        private GrpcSessionClientManager _manager;
        #endregion Fields

        #region Properties
        public ServerGrpcSessionClient CPVServerBusinessLogic { get; private set; }
        public UserManagementBusinessLogic UserManagementBusinessLogic { get; private set; }
        public SiteConfigurationGrpcSessionClient SiteConfigurationBusinessLogic { get; private set; }
        public InspectionSystemMonitorBusinessLogic InspectionSystemBusinessLogic { get; private set; }
        public RecipeVersionControlBusinessLogic RecipeVersionControlBusinessLogic { get; private set; }

        /// <summary>
        ///     The inspector type given to Init.
        /// </summary>
        public InspectorType InspectorType { get; private set; } = InspectorType.RecipeManager;

        /// <summary>
        ///     The machine location of the general data given to Init.
        /// </summary>
        public string MachineLocation { get; private set; }

        /// <summary>
        ///     Passed on as the "raise unhandled response error codes" flag.
        /// </summary>
        public bool HandelResponseErrorCodes { get; set; }
        #endregion Properties

        #region Constructors
        /// <summary>
        ///     Constructor
        /// </summary>
        public CPVBusinessLogic()
        {
        }
        #endregion Constructors

        #region Init
        public void Init(GeneralData generalData, InspectorTypes inspectorType, string address, int port)
        {
            if (_logger.IsTraceEnabled)
            {
                _logger.Trace($"Entering {nameof(CPVBusinessLogic)}.{nameof(Init)}({inspectorType}, {address}:{port})");
            }

            // Mapped by member name, as LogAdapter maps log levels.
            InspectorType = (InspectorType)Enum.Parse(typeof(InspectorType), inspectorType.ToString());
            MachineLocation = generalData.MachineLocation;

            _manager = new GrpcSessionClientManager(new GrpcClientInitContext(address, port), new LogManagerAdapter());
            // The monitor entry takes the user management client from the manager, so it comes
            // first.
            UserManagementBusinessLogic = new UserManagementBusinessLogic(_manager, this);
            SiteConfigurationBusinessLogic = new SiteConfigurationGrpcSessionClient(_manager);
            InspectionSystemBusinessLogic = new InspectionSystemMonitorBusinessLogic(_manager, this);
            RecipeVersionControlBusinessLogic = new RecipeVersionControlBusinessLogic(_manager, this);
            CPVServerBusinessLogic = new ServerGrpcSessionClient(_manager);

            if (_logger.IsTraceEnabled)
            {
                _logger.Trace($"Exiting {nameof(CPVBusinessLogic)}.{nameof(Init)}");
            }
        }
        #endregion Init

        #region GetSuiteVersion
        /// <summary>
        ///     Version of the running host program.
        /// </summary>
        public static string GetSuiteVersion()
        {
            return Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
        }
        #endregion GetSuiteVersion

        #region IDisposable Support
        /// <summary>
        ///     Closes the manager and its clients.
        /// </summary>
        public void Dispose()
        {
            _manager?.Dispose();
            _manager = null;
        }
        #endregion IDisposable Support

        #region Logger
        private static Obletra.CPV.Core.Log.Interf.ILog _logger = new LogAdapter();
        #endregion Logger
    }
}

// Stand-in for the CPV framework's inspection system monitor service: the entry an inspection
// system reports about itself, and the client that saves and deletes entries on the stand-in CPV
// server.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Server;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;

namespace Obletra.CPV.Service.InspectionSystemMonitor.Interf
{
    public enum IsmSisUsageType
    {
        Unknown,
        VisionComponent,
        CommunicationInterface
    }

    public class InspectionSystemMonitorEntryIpAddress
    {
        public string Address { get; set; }
        public AddressFamily AddressFamily { get; set; }
        public IsmSisUsageType SisUsageType { get; set; }
    }

    public class InspectionSystemMonitorEntry
    {
        public Guid GuidKey { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
        public string GpSuiteBinPath { get; set; }
        public string GpSuiteDataPath { get; set; }
        public string GpSuiteVersion { get; set; }
        public string GpSuiteInterfaceVersion { get; set; }
        public string Hostname { get; set; }
        public string HwCameraName { get; set; }
        public string HwFlashControllerName { get; set; }
        public string HwIoCardName { get; set; }
        public string HwVideoAdapterName { get; set; }
        public InspectorType InspectorType { get; set; }
        public List<InspectionSystemMonitorEntryIpAddress> IpAddresses { get; set; } = new List<InspectionSystemMonitorEntryIpAddress>();
        public bool IsAutomatictoolRunning { get; set; }
        public bool IsRecipetoolRunning { get; set; }
        public string OsBinPath { get; set; }
        public string OsVendor { get; set; }
        public string OsVersion { get; set; }
        public string Location { get; set; }
        public DateTime LastCalibrationDate { get; set; }
        public string LastCalibrationOperator { get; set; }
        public string LastCalibrationReason { get; set; }
    }
}

namespace Obletra.CPV.Service.InspectionSystemMonitor.Grpc.Client
{
    public class InspectionSystemMonitorGrpcClient : GrpcServiceClient
    {
        public InspectionSystemMonitorGrpcClient() : base("Inspection System Monitor")
        {
        }

        /// <summary>
        ///     Stores the entries and returns them with their keys. With replaceHostEntries the
        ///     entries stored before for the same host names are removed first.
        /// </summary>
        public Task<IGenericResponse<IList<InspectionSystemMonitorEntry>>> SaveInspectionSystemMonitorEntryAsync(IUserSessionContext session, IList<InspectionSystemMonitorEntry> entries, bool replaceHostEntries, bool raiseUnhandledResponseErrorCodes = true)
        {
            return CallAsync(server => server.SaveInspectionSystemMonitorEntries(session, Wire.Copy(entries), replaceHostEntries), null, raiseUnhandledResponseErrorCodes);
        }

        /// <summary>
        ///     Removes the entries the predicate matches; Value says whether there were any.
        /// </summary>
        public Task<IGenericResponse<bool>> DeleteInspectionSystemMonitorEntryAsync(IUserSessionContext session, string predicate, object[] parameters)
        {
            return CallAsync(server => server.DeleteInspectionSystemMonitorEntries(session, predicate, parameters));
        }
    }

    public class InspectionSystemMonitorGrpcSessionClient : GrpcSessionClient<InspectionSystemMonitorGrpcClient>
    {
        public InspectionSystemMonitorGrpcSessionClient(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext)
            : base(logManager, initContext, sessionContext)
        {
        }

        public InspectionSystemMonitorGrpcSessionClient(IGrpcSessionClientManager manager) : base(manager)
        {
        }
    }
}

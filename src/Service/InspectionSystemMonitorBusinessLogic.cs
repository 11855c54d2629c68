/*
 * Builds and maintains a record that describes this inspection machine in a remote
 * inspection-system-monitor service, which it reaches through a gRPC session client. Static
 * helpers read local XML configuration files (VisionComponent.xml, CommunicationInterface.xml and
 * the calibration report machine_info.xml), along with host, OS and IP data, and turn them into
 * display strings. When files or values are absent, the helpers return empty strings or
 * DateTime.MinValue. WriteInspectionSystemMonitorEntry gathers all of these into one entry, logs
 * on as the inspection-system service account, saves the entry and logs out.
 * DeleteInspectionSystemMonitorEntry removes entries whose host name matches this machine, using
 * the instance's own session. Both instance methods throw when the client is not initialized and
 * turn exceptions raised inside their try blocks into SevereError messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Xml;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.InspectionSystemMonitor.Grpc.Client;
using Obletra.CPV.Service.InspectionSystemMonitor.Interf;
using System.Net.NetworkInformation;
using XComSystemManaged;
using XComSystemManaged.DirManagerHelpers;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using Obletra.CPV.Core.Auxilary.Extensions;
using System.Linq;

namespace XComCPV.Service
{
    //------------------------------------------------------------------------
    // class InspectionSystemMonitorBusinessLogic
    //------------------------------------------------------------------------
    public class InspectionSystemMonitorBusinessLogic : InspectionSystemMonitorGrpcSessionClient
    {
        /// <summary>
        /// Optional source of the inspector type, the machine location and the error-code handling
        /// flag. Every use goes through ?., so a null value falls back to RecipeManager, an empty
        /// location and false.
        /// </summary>
        CPVBusinessLogic _businessLogic;
        /// <summary>
        /// Supplies the service-account logon, the logon name recorded as CreateCredential, and the
        /// client used to log out again in WriteInspectionSystemMonitorEntry.
        /// </summary>
        UserManagementBusinessLogic _umService;

        //====================================================================
        // Constructor/destructor
        //====================================================================

        public InspectionSystemMonitorBusinessLogic(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext) :
            base(logManager, initContext, sessionContext)
        {
            // Init has an empty body, so this call sets no state of its own.
            Init();
        }

        /// <summary>
        /// Only this constructor sets _businessLogic and _umService. The other constructor leaves
        /// both null, and WriteInspectionSystemMonitorEntry relies on _umService.
        /// </summary>
        public InspectionSystemMonitorBusinessLogic(IGrpcSessionClientManager manager, CPVBusinessLogic businessLogic) :
            base(manager)
        {
            Init();
            this._businessLogic = businessLogic;
            // The user management client is resolved from the same manager object that was passed
            // to the base constructor.
            this._umService = manager.Get<UserManagementBusinessLogic>();
        }

        //====================================================================
        // Init
        //====================================================================
        private void Init()
        {
        }

        //===================================================================
        // Get device type
        //===================================================================
        private static string GetDeviceType(string nodeName, string innerNodeName)
        {
            // Open VisionComponent.xml file
            DirectoryEx dir = DirManager.Instance.GpData.Config;
            String strDirConfigPath = dir.AbsPath;

            String Ecd_VisionComponent = "VisionComponent";
            Ecd_VisionComponent = Path.Combine(strDirConfigPath, Ecd_VisionComponent + ".xml");
            String strDeviceType = String.Empty;
            // If VisionComponent.xml does not exist in the GpData config directory, no XML is read
            // and the method returns an empty string.
            if (File.Exists(Ecd_VisionComponent))
            {
                String strxml = String.Empty;

                strxml = File.ReadAllText(Ecd_VisionComponent);

                XmlDocument doc = new XmlDocument();
                // LoadXml throws on malformed content, and nothing in this method catches it, so
                // the exception reaches the caller.
                doc.LoadXml(strxml);

                var root = doc.DocumentElement;
                // A bare name in SelectNodes matches only direct children of the root element. The
                // Name children of each match are examined in document order.
                foreach (var name1 in root.SelectNodes(nodeName))
                {
                    foreach (XmlNode name2 in ((XmlNode)name1).ChildNodes)
                    {
                        if (name2.LocalName.Equals("Name"))
                        {
                            if (name2.InnerText.Equals(innerNodeName))
                            {
                                // A Name equal to innerNodeName replaces everything gathered so
                                // far with the marker -1, and later names are still appended after
                                // it. For Names A, Generic CameraLink Camera, B the result goes A,
                                // then -1, then -1; B, which is why callers test with Contains
                                // instead of equality.
                                strDeviceType = "-1";
                            }
                            else
                            {
                                // Names are joined with a semicolon and a space, so two plain
                                // names A and B give A; B.
                                if (0 == strDeviceType.Length)
                                {
                                    strDeviceType = name2.InnerText;
                                }
                                else
                                {
                                    strDeviceType = strDeviceType + "; " + name2.InnerText;
                                }
                            }
                        }
                    }
                }
            }

            return strDeviceType;
        }
        //===================================================================
        // Get generic device type
        //===================================================================
        private static string GetGenericDeviceType(string adapterSetting, string valueName)
        {
            // Open VisionComponent.xml file
            DirectoryEx dir = DirManager.Instance.GpData.Config;
            String strDirConfigPath = dir.AbsPath;

            String Ecd_VisionComponent = "VisionComponent";
            Ecd_VisionComponent = Path.Combine(strDirConfigPath, Ecd_VisionComponent + ".xml");
            String strDeviceType = String.Empty;
            if (File.Exists(Ecd_VisionComponent))
            {
                String strxml = String.Empty;
                strxml = File.ReadAllText(Ecd_VisionComponent);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strxml);
                var root = doc.DocumentElement;
                // The flag is declared outside both loops, so a matching ValueName stays armed
                // until the next Value child, even when that child belongs to a later element
                // returned by SelectNodes.
                bool bAddComponent = false;
                foreach (var name1 in root.SelectNodes(adapterSetting))
                {
                    foreach (XmlNode name2 in ((XmlNode)name1).ChildNodes)
                    {
                        if (name2.LocalName.Equals("ValueName"))
                        {
                            if (name2.InnerText.Equals(valueName))
                            {
                                bAddComponent = true;
                            }
                        }
                        // This test is independent of the ValueName test. A Value child is
                        // appended only when a matching ValueName came before it. For children
                        // ValueName Sensor Type, Value X, ValueName Other, Value Y, only X is
                        // taken.
                        if (name2.LocalName.Equals("Value"))
                        {
                            if (bAddComponent)
                            {
                                if (0 == strDeviceType.Length)
                                {
                                    strDeviceType = name2.InnerText;
                                }
                                else
                                {
                                    strDeviceType = strDeviceType + "; " + name2.InnerText;
                                }
                                // Resetting the flag means each matching ValueName collects
                                // exactly one Value: the first one that follows it.
                                bAddComponent = false;
                            }
                        }
                    }
                }
            }
            return strDeviceType;
        }
        //===================================================================
        // Get Camera Type
        //===================================================================
        private static string GetCameraType()
        {
            string cameraName = string.Empty;

            cameraName = GetDeviceType("Camera", "Generic CameraLink Camera");
            // The generic lookup runs only when the camera list contained the generic driver name,
            // because GetDeviceType then returns a string holding -1. The fallback result replaces
            // the whole list, including any other camera names that were found.
            if (cameraName.Contains("-1"))
            {
                cameraName = GetGenericDeviceType("CameraSetting", "Sensor Type");
            }
            return cameraName;
        }

        //===================================================================
        // Get Video Adapter Name
        //===================================================================
        private static string GetVideoAdapterName()
        {
            string adapterName = string.Empty;

            adapterName = GetDeviceType("VideoAdapter", "Generic Framegrabber Driver");
            // Same pattern as the camera lookup: the generic framegrabber driver triggers the -1
            // marker, and the Framegrabber Name values then replace the entire adapter list.
            if (adapterName.Contains("-1"))
            {
                adapterName = GetGenericDeviceType("VideoAdapterSetting", "Framegrabber Name");
            }
            return adapterName;
        }
        //===================================================================
        // Get Controller Name 
        //===================================================================
        private static string GetFlashControllerName()
        {
            // Unlike the camera and video adapter lookups, there is no specific-name step here.
            // The result comes only from DeviceName values under FlashControllerSetting elements,
            // or is empty.
            return GetGenericDeviceType("FlashControllerSetting", "DeviceName");
        }

        //===================================================================
        // Get Hardware Io Cards
        //===================================================================
        public static string GetHardwareIoCards()
        {
            string hardwateIOCards = string.Empty;
            FileInfo commConfig = new FileInfo(Path.Combine(DirManager.Instance.GpData.Config.AbsPath, "CommunicationInterface.xml"));
            // A missing CommunicationInterface.xml gives an empty string. Load throws on malformed
            // XML, and that exception is not caught here.
            if (commConfig.Exists)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(commConfig.FullName);
                XmlElement root = doc.DocumentElement;

                XmlNodeList nodesPIO = root.SelectNodes("PIO/Name");
                XmlNodeList nodesSerial = root.SelectNodes("Serial/Name");

                StringBuilder builder = new StringBuilder();
                // All PIO names are written before any Serial name, each with its kind prefix. The
                // length check places a comma only between entries, giving for example PIO: A,
                // PIO: B, Serial: C.
                foreach (XmlNode nextNode in nodesPIO)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }
                    builder.Append("PIO: " + nextNode.InnerText);
                }

                foreach (XmlNode nextNode in nodesSerial)
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(", ");
                    }
                    builder.Append("Serial: " + nextNode.InnerText);
                }
                hardwateIOCards = builder.ToString();
            }
            return hardwateIOCards;
        }

        public static List<InspectionSystemMonitorEntryIpAddress> GetLocalIPAddress()
        {
            IpAddressHelper helper = new IpAddressHelper();
            // The returned list comes entirely from the helper; this method only points it at the
            // GpData config directory before calling GetIpAddresses.
            helper.GPDataPath = DirManager.Instance.GpData.Config.ToString();
            return helper.GetIpAddresses();
        }

        //=====================================================================
        // Get Last Calibration Date
        //   Gets the "When" value from the main calibration report file,
        //   or DateTime.MinValue if it cannot be read
        //=====================================================================
        public static DateTime GetLastCalibrationDate()
        {
            // This initial value is never returned. When the report or element is missing,
            // GetCalibrationReportData returns an empty string, DateTime.Parse then throws, and
            // the catch substitutes DateTime.MinValue.
            DateTime mostRecentCalibrationDate = DateTime.Now;
            try
            {
                // Parsing uses the invariant culture, so the stored When text is read the same way
                // regardless of the machine's regional settings.
                mostRecentCalibrationDate = DateTime.Parse(GetCalibrationReportData("When"), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                mostRecentCalibrationDate = DateTime.MinValue;
            }
            return mostRecentCalibrationDate;
        }

        //=====================================================================
        // Get Calibration Operator 
        //    Gets the last Operator user system to calibrate the machine the CPV
        //       library was run on. 
        //=====================================================================
        public static string GetCalibrationOperator()
        {
            try
            {
                // Exceptions from reading the report become an empty string, which is also the
                // value returned when the file or element is missing.
                return GetCalibrationReportData("Operator");
            }
            catch (Exception)
            {
                return "";
            }
        }

        //=====================================================================
        // Get Calibration Reason
        //    Gets the last Reason used to calibrate the machine that the CPV 
        //       library was run on. 
        //=====================================================================
        public static string GetCalibrationReason()
        {
            try
            {
                // Same error handling as GetCalibrationOperator, with Reason as the element name.
                return GetCalibrationReportData("Reason");
            }
            catch (Exception)
            {
                return "";
            }
        }

        //=====================================================================
        // GetCalibrationReportData
        //   Gets the specified value from the main calibration report file
        //=====================================================================
        private static string GetCalibrationReportData(string elementName)
        {
            string directoryPath = DirManager.Instance.GpData.Config.InspectionProgram.Report.AbsPath;
            string reportValue = string.Empty;
            string ecdFileName = "machine_info";

            ecdFileName = Path.Combine(directoryPath, ecdFileName + ".xml");


            // Without the report file the method returns an empty string, which the date helper
            // turns into DateTime.MinValue.
            if (File.Exists(ecdFileName))
            {
                String strxml = File.ReadAllText(ecdFileName);

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strxml);
                // GetElementsByTagName searches the whole document, not only the root's children.
                // The loop overwrites on each match, so the last element with that name in
                // document order wins, and an absent element leaves the empty string.
                var CalibrationDataElements = doc.GetElementsByTagName(elementName);
                foreach (var element in CalibrationDataElements)
                {
                    reportValue = (element as XmlNode).InnerText;
                }
            }
            return reportValue;
        }

        //=====================================================================
        // WriteInspectionSystemMonitorEntry
        //=====================================================================
        public async Task<IGenericResponse<bool>> WriteInspectionSystemMonitorEntry()
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(
                    $"Entering {MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}" +
                    $"({MethodBase.GetCurrentMethod().GetGenericArguments().Select(x => x.Name + ",")})");
            }

            // This check sits outside the try block, so an uninitialized client makes the method
            // throw instead of returning an error response, and the exiting trace is not written.
            if (!IsInit)
            {
                throw new ApplicationException("The business logic is not initialized");
            }

            IGenericResponse<bool> response = new GenericResponse<bool>();
            // Value starts as false, so every path that does not reach a successful save reports
            // failure, including the exception handler.
            response.Value = false;
            try
            {
                // The entry is written under a separate inspection-system service session, not the
                // instance's UserSessionContext; DeleteInspectionSystemMonitorEntry uses the
                // latter.
                IGenericResponse<IUserSessionContext> responseLogon = await _umService.LogonAsInspectionSystemServiceAsync();
                // A logon with any non-success message stops here and its messages are passed
                // back. A clean logon that returns a null session context is handled the same way
                // in the inner else branch.
                if (!responseLogon.AnyNonSuccessMessageID)
                {
                    if (responseLogon.Value != null)
                    {
                        // The device and I/O card helpers do not catch XML or file exceptions, so
                        // those land in the catch below and a malformed configuration file fails
                        // the whole write. The calibration helpers catch their own exceptions.
                        InspectionSystemMonitorEntry monitorEntry = new InspectionSystemMonitorEntry()
                        {
                            CreateComment = "Created by Recipe Manager",
                            CreateCredential = _umService.LastUserAccountLogonName,
                            CreateLocation = CPVNetwork.GetHostname(),
                            GpSuiteBinPath = DirManager.Instance.GpPrograms.GpSuite.AbsPath,
                            GpSuiteDataPath = DirManager.Instance.GpData.Config.AbsPath,
                            GpSuiteVersion = CPVBusinessLogic.GetSuiteVersion(),
                            GpSuiteInterfaceVersion = "1.1.0.0",
                            Hostname = CPVNetwork.GetHostname(),
                            HwCameraName = GetCameraType(),
                            HwFlashControllerName = GetFlashControllerName(),
                            HwIoCardName = GetHardwareIoCards(),
                            HwVideoAdapterName = GetVideoAdapterName(),
                            InspectorType = _businessLogic?.InspectorType ?? InspectorType.RecipeManager,
                            IpAddresses = GetLocalIPAddress(),
                            IsAutomatictoolRunning = false,
                            IsRecipetoolRunning = true,
                            OsBinPath = Environment.SystemDirectory,
                            OsVendor = Environment.OSVersion.Platform.ToString(),
                            OsVersion = Environment.OSVersion.VersionString,
                            Location = _businessLogic?.MachineLocation ?? "",
                            LastCalibrationDate = GetLastCalibrationDate(),
                            LastCalibrationOperator = GetCalibrationOperator(),
                            LastCalibrationReason = GetCalibrationReason()
                        };

                        // The list holds only this one entry, and the save uses the service
                        // session from the logon. The last argument falls back to false when no
                        // CPVBusinessLogic was supplied.
                        IGenericResponse<IList<InspectionSystemMonitorEntry>> responseWrite =
                            await Client.SaveInspectionSystemMonitorEntryAsync(responseLogon.Value, new List<InspectionSystemMonitorEntry>() { monitorEntry }, false,
                                                                                     _businessLogic?.HandelResponseErrorCodes ?? false).ConfigureAwait(true);
                        response.Messages.AddRange(responseWrite.Messages);
                        // Success means the save response's highest message level is OK. Any
                        // warning or error makes Value false, while all of the save's messages are
                        // still returned.
                        response.Value = responseWrite.HighestMessageLevel == MessageLevel.OK;

                        // Logout uses the session returned by the logon. Its own result is not
                        // examined and does not change the response.
                        await _umService.Client.LogoutAsync(responseLogon.Value);
                    }
                    else
                    {
                        response.Messages.AddRange(responseLogon.Messages);
                        response.Value = false;
                    }
                }
                else
                {
                    response.Messages.AddRange(responseLogon.Messages);
                    response.Value = false;
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes both to the log and into a SevereError message, and
                // Value keeps its false default.
                Logger.Error(ex.ToString());
                response.Messages.Add(new Message()
                {
                    ID = MessageID.Exception,
                    Level = MessageLevel.SevereError,
                    Text = ex.ToString()
                });
            }
            finally
            {
                // Runs on every path that entered the try block, including after a caught
                // exception.
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(
                        $"Exiting {MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}" +
                        $"({MethodBase.GetCurrentMethod().GetGenericArguments().Select(x => x.Name + ",")})");
                }
            }

            return response;
        }

        //=====================================================================
        // DeleteInspectionSystemMonitorEntry
        //=====================================================================
        public async Task<IGenericResponse<bool>> DeleteInspectionSystemMonitorEntry()
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(
                    $"Entering {MethodBase.GetCurrentMethod().DeclaringType.Name}.{MethodBase.GetCurrentMethod().Name}" +
                    $"({MethodBase.GetCurrentMethod().GetGenericArguments().Select(x => x.Name + ",")})");
            }

            // As in the write method, this check is outside the try block, so callers receive the
            // exception directly.
            if (!IsInit)
            {
                throw new ApplicationException("The business logic is not initialized");
            }

            IGenericResponse<bool> response = new GenericResponse<bool>();
            response.Value = false;
            try
            {
                // WriteInspectionSystemMonitorEntry stores this same host name in Hostname, so the
                // delete targets the entries carrying this machine's name.
                string hostName = CPVNetwork.GetHostname();

                // The host name is passed in the parameter array next to the predicate text rather
                // than inserted into it; @0 refers to the first element of that array.
                string predicate = "(Hostname == @0)";
                IGenericResponse<bool> responseDelete = await Client.DeleteInspectionSystemMonitorEntryAsync(UserSessionContext, predicate, new object[] { hostName }).ConfigureAwait(true);

                response.Messages.AddRange(responseDelete.Messages);
                // As with the write, only a highest message level of OK counts as success, and all
                // of the delete's messages are copied into the response.
                response.Value = responseDelete.HighestMessageLevel == MessageLevel.OK;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());
                response.Messages.Add(new Message()
                {
                    ID = MessageID.Exception,
                    Level = MessageLevel.SevereError,
                    Text = ex.ToString()
                });
            }
            finally
            {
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

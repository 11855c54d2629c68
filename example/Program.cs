// The host program's part, and no more: it sets the GP data root, starts the stand-in CPV server,
// and runs each part of XComCPV through CPVBusinessLogic and CPVNetwork, printing what comes back.
// Arguments: [address port] of the CPV server; the default is the stand-in started here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obletra.CPV.Core.Model;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Server;
using Obletra.CPV.Service.VersionControl.Interf;
using XComCPV;
using XComCPV.Properties;
using XComFileSystem.GeneralConfig;
using XComSystemManaged;

// The local server always starts on this address and port. The command-line pair only redirects
// the diagnostics and the business logic, so when another server is named, the local one still
// runs but is not called.
const string ServerAddress = "127.0.0.1";
const int ServerPort = 50051;

DirManager.Instance.GpDataRoot = Path.Combine(AppContext.BaseDirectory, "GpData");
GeneralData.Instance.MachineLocation = "Example line 1";
// Both values are taken only when at least two arguments are given, so a single argument is
// ignored. A port that is not a number makes int.Parse throw before anything starts.
string address = args.Length > 1 ? args[0] : ServerAddress;
int port = args.Length > 1 ? int.Parse(args[1]) : ServerPort;

using CpvServer server = CpvServer.Start(ServerAddress, ServerPort);
string hostname = CPVNetwork.GetHostname();
Console.WriteLine("Hostname: " + hostname);

// Network diagnostics; the CPV server test ends with its stop line.
TaskCompletionSource serverTestDone = new TaskCompletionSource();
// The resource text is a format with a "{0}" placeholder. Keeping only what comes before it gives
// a fixed prefix, which the handler can match whatever value later fills the placeholder. A text
// without "{0}" is used whole.
string serverTestStop = Resources.Str_InspecSystem_Net_CPVServer_Stop.Split("{0}")[0];
using (CPVNetwork network = new CPVNetwork())
{
    // The handler is attached before any check runs, so every message from the checks below
    // reaches it, including the server test's stop line.
    network.Message += (sender, text) =>
    {
        Console.WriteLine(text);
        if (text.StartsWith(serverTestStop, StringComparison.Ordinal))
        {
            // TrySetResult is used instead of SetResult, so a second stop line does not throw on a
            // task that is already complete.
            serverTestDone.TrySetResult();
        }
    };
    network.CheckHostname(hostname.ToUpperInvariant());
    network.Ping(hostname);
    network.Tracert(hostname, 3, 1000);
    network.DetectedCrtServer(address, port);
    // The using block is left only after the stop line has arrived, so the network object is
    // disposed once the server test has reported its end.
    await serverTestDone.Task;
}

using CPVBusinessLogic cpv = new CPVBusinessLogic();
// Init ties the business logic to the chosen server as a CPV_CLIENT inspector. Every call below
// goes through it.
cpv.Init(GeneralData.Instance, InspectorTypes.CPV_CLIENT, address, port);
try
{
    // logon.Value can be null. Then the name prints empty and the recipe below gets a null
    // CreateCredential.
    var logon = await cpv.UserManagementBusinessLogic.LogonAsync("operator", hostname);
    Print("Operator logged on: " + logon.Value?.LogonName, logon);

    var write = await cpv.InspectionSystemBusinessLogic.WriteInspectionSystemMonitorEntry();
    Print("Inspection system monitor entry written: " + write.Value, write);
    // These are the entries held by the local server object. When the arguments point at another
    // server, the write does not reach this one.
    foreach (var entry in server.InspectionSystemMonitorEntries)
    {
        Console.WriteLine($"  {entry.Hostname} at '{entry.Location}': camera '{entry.HwCameraName}', video adapter '{entry.HwVideoAdapterName}', " +
                          $"flash controller '{entry.HwFlashControllerName}', IO cards '{entry.HwIoCardName}', calibrated {entry.LastCalibrationDate:yyyy-MM-dd} by '{entry.LastCalibrationOperator}'");
        foreach (var ip in entry.IpAddresses)
        {
            Console.WriteLine($"    {ip.Address} ({ip.AddressFamily}): {ip.SisUsageType}");
        }
    }

    // One recipe version, saved and read back.
    var vcs = cpv.RecipeVersionControlBusinessLogic;
    VersionItem version = new VersionItem { CreateComment = "First version", CreateType = VersionItemCreateType.New, VersionNumber = 1 };
    version.Contents.Add(new VersionItemContent { Data = Encoding.UTF8.GetBytes("exposure=12ms; threshold=40") });
    Branch main = new Branch { BranchType = new BranchType { Name = VcsBranchType.Main.ToString() } };
    main.VersionItems.Add(version);
    VersionContainer recipe = new VersionContainer
    {
        ContentType = VersionContainerContentType.Recipe.ToString(),
        InspectorType = cpv.InspectorType,
        Path = "Bottles",
        Name = "Bottle 0.5l",
        CreateCredential = logon.Value?.LogonName,
        CreateLocation = hostname
    };
    recipe.Branches.Add(main);
    var saved = await vcs.SaveVersionContainerAsync(new List<VersionContainer> { recipe });
    Print("Recipe saved: " + saved.Value.FirstOrDefault()?.GuidKey, saved);

    // The identifier's path is the content type, then the inspector type, then the folder. So it
    // names version 1 on the Main branch of the recipe saved just above.
    Identifier id = new Identifier
    {
        ContentType = recipe.ContentType,
        Path = new List<string> { recipe.ContentType, cpv.InspectorType.ToString(), "Bottles" },
        Name = recipe.Name,
        Branch = new List<string> { VcsBranchType.Main.ToString() },
        VersionNumber = 1
    };
    // Lookup and content take two calls. The first turns identifiers into version items, and the
    // second fetches those items' contents.
    var found = await vcs.GetVersionItemsAsync(new List<IIdentifier> { id });
    var read = await vcs.GetVersionItemContentAsync(found.Value);
    foreach (VersionItem item in read.Value)
    {
        Console.WriteLine($"Recipe version read back: {item.GetID().ToString("[Name]@/[Branch]/[VersionNumber]")}, '{item.CreateComment}': " +
                          string.Join(", ", item.Contents.Select(c => Encoding.UTF8.GetString(c.Data))));
    }
    // With an empty text, only the messages of the content read are printed.
    Print("", read);
}
catch (Exception e)
{
    Console.WriteLine("Failed: " + e.Message);
}

// Prints the text unless it is empty, then every message whose ID is not Ok. A message's text is
// filled with its arguments when it has any.
static void Print<T>(string text, IGenericResponse<T> response)
{
    if (text.Length > 0)
    {
        Console.WriteLine(text);
    }
    foreach (IMessage message in response.Messages.Where(m => m.ID != MessageID.Ok))
    {
        Console.WriteLine($"  {message.Level} {message.ID}: " + (message.Arguments.Count > 0 ? string.Format(message.Text, message.Arguments.ToArray()) : message.Text));
    }
}

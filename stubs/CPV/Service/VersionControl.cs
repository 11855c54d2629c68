// Stand-in for the CPV framework's version control service: its model (containers, branches,
// version items with their contents and tags, locks) and the client that works on it on the
// stand-in CPV server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Server;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.VersionControl.Interf;

namespace Obletra.CPV.Service.VersionControl.Interf
{
    public enum VcsBranchType
    {
        Main
    }

    /// <summary>
    ///     Apply puts the tag on its version item and takes its name off the container's other
    ///     items; Remove takes it off.
    /// </summary>
    public enum VcsTagApplyType
    {
        Apply,
        Remove
    }

    public enum VersionItemCreateType
    {
        New,
        Restore
    }

    public enum VersionContainerContentType
    {
        Recipe
    }

    public class VersionContainer
    {
        public Guid GuidKey { get; set; }
        public string ContentType { get; set; }
        public InspectorType InspectorType { get; set; }

        /// <summary>
        ///     Folders, separated by '/'.
        /// </summary>
        public string Path { get; set; }
        public string Name { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
        public IList<Branch> Branches { get; set; } = new List<Branch>();
        public Lock Lock { get; set; }
        public Status Status { get; set; }

        public IIdentifier GetID()
        {
            List<string> path = new List<string> { ContentType, InspectorType.ToString() };
            path.AddRange((Path ?? string.Empty).Split('/', '\\').Select(p => p.Trim()).Where(p => p.Length > 0));
            return new Identifier { GuidKey = GuidKey, ContentType = ContentType, Path = path, Name = Name };
        }
    }

    public class Branch
    {
        public Guid GuidKey { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
        public BranchType BranchType { get; set; }
        public IList<VersionItem> VersionItems { get; set; } = new List<VersionItem>();
        public VersionContainer VersionContainer { get; set; }
    }

    public class BranchType
    {
        public string Name { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
    }

    public class VersionItem
    {
        public Guid GuidKey { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
        public VersionItemCreateType CreateType { get; set; }
        public int VersionNumber { get; set; }
        public IList<VersionItemContent> Contents { get; set; } = new List<VersionItemContent>();
        public Branch Branch { get; set; }
        public IList<Tag> Tags { get; set; } = new List<Tag>();

        /// <summary>
        ///     The container's id, narrowed to this item by its key, branch and version number.
        /// </summary>
        public IIdentifier GetID()
        {
            Identifier id = (Identifier)(Branch?.VersionContainer?.GetID() ?? new Identifier());
            id.GuidKey = GuidKey;
            id.Branch = Branch?.BranchType == null ? new List<string>() : new List<string> { Branch.BranchType.Name };
            id.VersionNumber = VersionNumber;
            return id;
        }
    }

    public class VersionItemContent
    {
        public Guid GuidKey { get; set; }
        public string CreateComment { get; set; }
        public string CreateCredential { get; set; }
        public string CreateLocation { get; set; }
        public byte[] Data { get; set; }
        public VersionItem VersionItem { get; set; }
    }

    public class Tag
    {
        public Guid GuidKey { get; set; }
        public TagType TagType { get; set; }
        public VersionItem VersionItem { get; set; }
    }

    public class TagType
    {
        public string Name { get; set; }
    }

    public class Lock
    {
        public string CreateLocation { get; set; }
    }

    public class Status
    {
        public bool IsActive { get; set; }
    }
}

namespace Obletra.CPV.Service.VersionControl.Grpc.Client
{
    public class VersionControlGrpcClient : GrpcServiceClient
    {
        public VersionControlGrpcClient() : base("Version Control")
        {
        }

        /// <summary>
        ///     Containers the query matches, with branches, items, tags, lock and status, without
        ///     contents. The query's values are the @0, @1, … parameters.
        /// </summary>
        public Task<IGenericResponse<IList<VersionContainer>>> FindVersionContainerAsync(IUserSessionContext session, string query, object[] parameters, int? timeout = null, bool raiseUnhandledResponseErrorCodes = true)
        {
            return CallAsync(server => server.FindVersionContainers(session, query, parameters), timeout, raiseUnhandledResponseErrorCodes);
        }

        public Task<IGenericResponse<IList<VersionContainer>>> SaveVersionContainerAsync(IUserSessionContext session, IList<VersionContainer> containers)
        {
            return CallAsync(server => server.SaveVersionContainers(session, Wire.Copy(containers)));
        }

        public Task<IGenericResponse<bool>> DeleteVersionContainerAsync(IUserSessionContext session, IList<IIdentifier> ids)
        {
            return CallAsync(server => server.DeleteVersionContainers(session, ids));
        }

        /// <summary>
        ///     Locks the containers for lockInfo's location, else for the session's.
        /// </summary>
        public Task<IGenericResponse<bool>> CheckOutVersionContainerAsync(IUserSessionContext session, IList<IIdentifier> ids, Lock lockInfo = null, int? timeout = null, bool raiseUnhandledResponseErrorCodes = true)
        {
            return CallAsync(server => server.CheckOutVersionContainers(session, ids, lockInfo?.CreateLocation), timeout, raiseUnhandledResponseErrorCodes);
        }

        public Task<IGenericResponse<bool>> CheckInVersionContainerAsync(IUserSessionContext session, IList<IIdentifier> ids, int? timeout = null, bool raiseUnhandledResponseErrorCodes = true)
        {
            return CallAsync(server => server.ReleaseVersionContainers(session, ids), timeout, raiseUnhandledResponseErrorCodes);
        }

        /// <summary>
        ///     Releases the lock; nothing is pending between check-out and check-in here, so this
        ///     is the check-in.
        /// </summary>
        public Task<IGenericResponse<bool>> UncheckOutVersionContainerAsync(IUserSessionContext session, IList<IIdentifier> ids)
        {
            return CallAsync(server => server.ReleaseVersionContainers(session, ids));
        }

        public Task<IGenericResponse<IList<VersionItem>>> GetVersionItemAsync(IUserSessionContext session, IList<IIdentifier> ids, bool withContents, int? timeout = null, bool raiseUnhandledResponseErrorCodes = true)
        {
            return CallAsync(server => server.GetVersionItems(session, ids, withContents), timeout, raiseUnhandledResponseErrorCodes);
        }

        /// <summary>
        ///     Adds the item to its branch as the next version.
        /// </summary>
        public Task<IGenericResponse<VersionItem>> AddVersionItemAsync(IUserSessionContext session, VersionItem versionItem)
        {
            return CallAsync(server => server.AddVersionItem(session, Wire.Copy(versionItem)));
        }

        /// <summary>
        ///     A new version in the source's branch with the source's contents and the target's
        ///     Create* and CreateType.
        /// </summary>
        public Task<IGenericResponse<VersionItem>> RestoreVersionItemAsync(IUserSessionContext session, VersionItem source, VersionItem target)
        {
            return CallAsync(server => server.RestoreVersionItem(session, source.GuidKey, Wire.Copy(target)));
        }

        public Task<IGenericResponse<VersionItem>> ApplyTagAsync(IUserSessionContext session, Tag tag, VcsTagApplyType applyType)
        {
            return CallAsync(server => server.ApplyTag(session, tag.VersionItem.GuidKey, tag.TagType.Name, applyType));
        }
    }

    public class VersionControlGrpcSessionClient : GrpcSessionClient<VersionControlGrpcClient>
    {
        public VersionControlGrpcSessionClient(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext)
            : base(logManager, initContext, sessionContext)
        {
        }

        public VersionControlGrpcSessionClient(IGrpcSessionClientManager manager) : base(manager)
        {
        }

        public Task<IGenericResponse<IList<VersionContainer>>> FindVersionContainerAsync(string query, object[] parameters)
        {
            return Client.FindVersionContainerAsync(UserSessionContext, query, parameters);
        }

        public Task<IGenericResponse<IList<VersionItem>>> GetVersionItemAsync(IList<IIdentifier> ids, bool withContents, bool raiseUnhandledResponseErrorCodes)
        {
            return Client.GetVersionItemAsync(UserSessionContext, ids, withContents, null, raiseUnhandledResponseErrorCodes);
        }

        public Task<IGenericResponse<bool>> CheckOutVersionContainerAsync(IList<IIdentifier> ids, Lock lockInfo, bool raiseUnhandledResponseErrorCodes)
        {
            return Client.CheckOutVersionContainerAsync(UserSessionContext, ids, lockInfo, null, raiseUnhandledResponseErrorCodes);
        }

        public Task<IGenericResponse<bool>> CheckInVersionContainerAsync(IList<IIdentifier> ids, bool raiseUnhandledResponseErrorCodes)
        {
            return Client.CheckInVersionContainerAsync(UserSessionContext, ids, null, raiseUnhandledResponseErrorCodes);
        }
    }
}

// Stand-in for the CPV server: its version control service. Containers hold branches, branches
// hold version items, items hold contents and tags; a container locked (checked out) by one
// location can't be changed from another.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Service.VersionControl.Interf;

namespace Obletra.CPV.Server
{
    public partial class CpvServer
    {
        private readonly List<VersionContainer> _containers = new List<VersionContainer>();

        #region Containers
        internal IGenericResponse<IList<VersionContainer>> FindVersionContainers(IUserSessionContext session, string query, object[] parameters)
        {
            GenericResponse<IList<VersionContainer>> response = new GenericResponse<IList<VersionContainer>>();
            if (OpenSession(session, response) != null)
            {
                response.Value = Wire.Copy(_containers.AsQueryable().Where(query, parameters).ToList());
                foreach (VersionItem item in response.Value.SelectMany(Items))
                {
                    item.Contents.Clear();
                }
            }
            return response;
        }

        /// <summary>
        ///     New containers get keys and are active; known ones are replaced, keeping the lock
        ///     and the contents that were not loaded.
        /// </summary>
        internal IGenericResponse<IList<VersionContainer>> SaveVersionContainers(IUserSessionContext session, IList<VersionContainer> containers)
        {
            GenericResponse<IList<VersionContainer>> response = new GenericResponse<IList<VersionContainer>>();
            UserSessionContext user = OpenSession(session, response);
            if (user != null)
            {
                Lockable(containers.Where(c => c.GuidKey != Guid.Empty).Select(c => c.GuidKey), user.Location, response);
            }
            if (response.Messages.Count > 0)
            {
                return response;
            }

            foreach (VersionContainer vc in containers)
            {
                VersionContainer stored = _containers.FirstOrDefault(c => c.GuidKey == vc.GuidKey);
                if (stored == null)
                {
                    vc.GuidKey = Guid.NewGuid();
                    vc.Lock = null;
                    vc.Status = new Status { IsActive = true };
                }
                else
                {
                    vc.Lock = stored.Lock;
                    vc.Status = vc.Status ?? stored.Status;
                    foreach (VersionItem item in Items(vc).Where(i => i.Contents.Count == 0))
                    {
                        item.Contents = Items(stored).FirstOrDefault(s => s.GuidKey == item.GuidKey)?.Contents ?? item.Contents;
                    }
                    _containers.Remove(stored);
                }

                foreach (Branch branch in vc.Branches)
                {
                    branch.GuidKey = Key(branch.GuidKey);
                    branch.VersionContainer = vc;
                    foreach (VersionItem item in branch.VersionItems)
                    {
                        Link(item, branch);
                    }
                }
                _containers.Add(vc);
            }
            response.Value = containers;
            return response;
        }

        internal IGenericResponse<bool> DeleteVersionContainers(IUserSessionContext session, IList<IIdentifier> ids)
        {
            return ChangeContainers(session, ids, null, (found, location) => _containers.RemoveAll(found.Contains));
        }

        internal IGenericResponse<bool> CheckOutVersionContainers(IUserSessionContext session, IList<IIdentifier> ids, string lockLocation)
        {
            return ChangeContainers(session, ids, lockLocation, (found, location) => found.ForEach(vc => vc.Lock = new Lock { CreateLocation = location }));
        }

        internal IGenericResponse<bool> ReleaseVersionContainers(IUserSessionContext session, IList<IIdentifier> ids)
        {
            return ChangeContainers(session, ids, null, (found, location) => found.ForEach(vc => vc.Lock = null));
        }

        /// <summary>
        ///     Changes the containers for the location (lockLocation, else the session's); refused as
        ///     a whole when any is unknown or locked by another location.
        /// </summary>
        private IGenericResponse<bool> ChangeContainers(IUserSessionContext session, IList<IIdentifier> ids, string lockLocation, Action<List<VersionContainer>, string> change)
        {
            GenericResponse<bool> response = new GenericResponse<bool>();
            UserSessionContext user = OpenSession(session, response);
            string location = lockLocation ?? user?.Location;
            List<VersionContainer> found = user == null ? null : Lockable(ids.Select(id => id.GuidKey), location, response);
            if (response.Messages.Count == 0)
            {
                change(found, location);
                response.Value = true;
            }
            return response;
        }

        /// <summary>
        ///     The stored containers with these keys; each that is unknown or locked by another
        ///     location adds a message instead.
        /// </summary>
        private List<VersionContainer> Lockable<T>(IEnumerable<Guid> keys, string location, GenericResponse<T> response)
        {
            List<VersionContainer> found = new List<VersionContainer>();
            foreach (Guid key in keys)
            {
                VersionContainer vc = _containers.FirstOrDefault(c => c.GuidKey == key);
                if (vc == null)
                {
                    Refuse(response, MessageID.ItemNotFound, "The version container '{0}' does not exist.", key);
                }
                else if (vc.Lock != null && !string.Equals(vc.Lock.CreateLocation, location, StringComparison.OrdinalIgnoreCase))
                {
                    Refuse(response, MessageID.ItemLocked, "The version container '{0}' is checked out by '{1}'.", vc.Name, vc.Lock.CreateLocation);
                }
                else
                {
                    found.Add(vc);
                }
            }
            return found;
        }
        #endregion Containers

        #region Version items
        internal IGenericResponse<IList<VersionItem>> GetVersionItems(IUserSessionContext session, IList<IIdentifier> ids, bool withContents)
        {
            GenericResponse<IList<VersionItem>> response = new GenericResponse<IList<VersionItem>>();
            if (OpenSession(session, response) != null)
            {
                List<VersionItem> items = ids.Select(id => Item(id.GuidKey, response)).ToList();
                if (response.Messages.Count == 0)
                {
                    response.Value = Wire.Copy(items);
                    foreach (VersionItem item in withContents ? Enumerable.Empty<VersionItem>() : response.Value.SelectMany(i => Items(i.Branch.VersionContainer)))
                    {
                        item.Contents.Clear();
                    }
                }
            }
            return response;
        }

        internal IGenericResponse<VersionItem> AddVersionItem(IUserSessionContext session, VersionItem versionItem)
        {
            GenericResponse<VersionItem> response = new GenericResponse<VersionItem>();
            UserSessionContext user = OpenSession(session, response);
            Branch branch = _containers.SelectMany(c => c.Branches).FirstOrDefault(b => b.GuidKey == versionItem.Branch?.GuidKey);
            if (user != null && branch == null)
            {
                Refuse(response, MessageID.ItemNotFound, "The branch of the version item does not exist.");
            }
            else if (user != null && Lockable(new[] { branch.VersionContainer.GuidKey }, user.Location, response).Count > 0)
            {
                response.Value = AddToBranch(versionItem, branch);
            }
            return response;
        }

        /// <summary>
        ///     A new version in the source's branch with the source's contents and the target's
        ///     Create* and CreateType.
        /// </summary>
        internal IGenericResponse<VersionItem> RestoreVersionItem(IUserSessionContext session, Guid sourceKey, VersionItem target)
        {
            GenericResponse<VersionItem> response = new GenericResponse<VersionItem>();
            UserSessionContext user = OpenSession(session, response);
            VersionItem source = user == null ? null : Item(sourceKey, response);
            if (source != null && Lockable(new[] { source.Branch.VersionContainer.GuidKey }, user.Location, response).Count > 0)
            {
                target.Contents = source.Contents.Select(c => new VersionItemContent
                {
                    CreateComment = target.CreateComment,
                    CreateCredential = target.CreateCredential,
                    CreateLocation = target.CreateLocation,
                    Data = c.Data
                }).ToList();
                response.Value = AddToBranch(target, source.Branch);
            }
            return response;
        }

        /// <summary>
        ///     Takes the tag name off every item of the container, then with Apply puts it on the
        ///     item.
        /// </summary>
        internal IGenericResponse<VersionItem> ApplyTag(IUserSessionContext session, Guid itemKey, string tagName, VcsTagApplyType applyType)
        {
            GenericResponse<VersionItem> response = new GenericResponse<VersionItem>();
            UserSessionContext user = OpenSession(session, response);
            VersionItem item = user == null ? null : Item(itemKey, response);
            if (item != null && Lockable(new[] { item.Branch.VersionContainer.GuidKey }, user.Location, response).Count > 0)
            {
                foreach (VersionItem other in Items(item.Branch.VersionContainer))
                {
                    other.Tags = other.Tags.Where(t => t.TagType.Name != tagName).ToList();
                }
                if (applyType == VcsTagApplyType.Apply)
                {
                    item.Tags.Add(new Tag { GuidKey = Guid.NewGuid(), TagType = new TagType { Name = tagName }, VersionItem = item });
                }
                response.Value = item;
            }
            return response;
        }

        private VersionItem Item<T>(Guid key, GenericResponse<T> response)
        {
            VersionItem item = _containers.SelectMany(Items).FirstOrDefault(i => i.GuidKey == key);
            if (item == null)
            {
                Refuse(response, MessageID.ItemNotFound, "The version item '{0}' does not exist.", key);
            }
            return item;
        }

        private static IEnumerable<VersionItem> Items(VersionContainer vc)
        {
            return vc.Branches.SelectMany(b => b.VersionItems);
        }

        /// <summary>
        ///     Adds the item as the branch's next version, with new keys and no tags.
        /// </summary>
        private static VersionItem AddToBranch(VersionItem item, Branch branch)
        {
            item.GuidKey = Guid.Empty;
            item.Tags.Clear();
            item.VersionNumber = branch.VersionItems.Select(i => i.VersionNumber).DefaultIfEmpty().Max() + 1;
            foreach (VersionItemContent content in item.Contents)
            {
                content.GuidKey = Guid.Empty;
            }
            Link(item, branch);
            branch.VersionItems.Add(item);
            return item;
        }

        /// <summary>
        ///     Gives the item, its contents and tags keys where they have none, and links them back.
        /// </summary>
        private static void Link(VersionItem item, Branch branch)
        {
            item.GuidKey = Key(item.GuidKey);
            item.Branch = branch;
            foreach (VersionItemContent content in item.Contents)
            {
                content.GuidKey = Key(content.GuidKey);
                content.VersionItem = item;
            }
            foreach (Tag tag in item.Tags)
            {
                tag.GuidKey = Key(tag.GuidKey);
                tag.VersionItem = item;
            }
        }
        #endregion Version items
    }
}

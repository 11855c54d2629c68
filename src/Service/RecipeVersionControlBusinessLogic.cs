/*
 * Recipe-oriented operations over a version-control gRPC session client: finding containers,
 * saving, deleting, unlocking and copying them, fetching, adding, restoring and tagging version
 * items, and resolving a recipe's stored container and version GUIDs. Most write operations wrap
 * the server call in a check-out of the affected containers and a check-in afterwards. Every
 * public method throws when IsInit is false. Exceptions caught in a method body are logged and
 * returned as a ServiceError message inside the response, except in GetVersionItemContentAsync,
 * which rethrows. Recipe lookups store the found version item in recipe.Tag, and the recipe
 * check-out relies on that lookup to reach the container.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Reflection;
using Obletra.CPV.Core.Log.Interf;
using Obletra.CPV.Core.Auxilary.Extensions;
using Obletra.CPV.Service.Base.Grpc.Client;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Service.VersionControl.Interf;
using Obletra.CPV.Service.VersionControl.Grpc.Client;

namespace XComCPV.Service
{
    /// <summary>
    /// Members used here without a declaration, such as Client, UserSessionContext, Logger, IsInit,
    /// OnResponseAsync and SessionClientManager, come from the base client. Methods that call
    /// Client.* pass UserSessionContext explicitly, while those that call base.* overloads do not.
    /// </summary>
    public class RecipeVersionControlBusinessLogic : VersionControlGrpcSessionClient
    {
        /// <summary>
        /// Set only by the manager-based constructor and null otherwise.
        /// GetVersionItemInformationAsync reads it to keep only containers of its InspectorType.
        /// When it is null, containers of every inspector type pass that filter.
        /// </summary>
        private CPVBusinessLogic _businessLogic;

        #region 'Construction and Destruction'

        /// <summary>
        /// Builds the client from its own log manager, init context and user session context.
        /// _businessLogic stays null, so no inspector-type filter applies later.
        /// </summary>
        public RecipeVersionControlBusinessLogic(ILogManager logManager, IGrpcClientInitContext initContext, IUserSessionContext sessionContext)
            : base(logManager, initContext, sessionContext)
        {
            Init();
        }

        /// <summary>
        /// Builds the client from a shared session client manager and keeps the given business
        /// logic for the inspector-type filter in GetVersionItemInformationAsync.
        /// </summary>
        public RecipeVersionControlBusinessLogic(IGrpcSessionClientManager manager, CPVBusinessLogic businessLogic)
            : base(manager)
        {
            Init();

            _businessLogic = businessLogic;
        }

        #endregion

        #region 'Methods'

        /// <summary>
        /// Setup hook shared by both constructors, with an empty body. In the manager-based
        /// constructor it runs before _businessLogic is assigned, so code added here must not read
        /// that field.
        /// </summary>
        private void Init()
        {
        }

        /// <summary>
        /// Looks up containers whose ContentType, InspectorType, Path and Name all equal the
        /// arguments, by sending a filter string with positional placeholders and a matching
        /// parameter array. raiseUnhandeledResponseErrorCodes is passed straight to the client. The
        /// result list comes from the server. If an exception occurs, the caller gets an empty list
        /// plus a ServiceError message instead of the exception.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionContainer>>> FindVersionContainerAsync(string contentType, int inspectorType, string path, string name, bool raiseUnhandeledResponseErrorCodes)
        {
            // Entry and exit traces appear in every method and are built only when trace logging
            // is on. The exit trace sits in finally, so it is written on normal return, early
            // return and caught exception alike.
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            // The initialization check sits outside try, so it reaches the caller as an
            // ApplicationException rather than as a response message. The same holds in every
            // method below.
            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{this.GetType().Name}' is not initialized");
            }

            // Starting with an empty list means the catch path still returns a non-null Value.
            IGenericResponse<IList<VersionContainer>> response = new GenericResponse<IList<VersionContainer>> { Value = new List<VersionContainer>() };

            try
            {
                // Placeholders bind by array position: @0 to contentType, @1 to inspectorType, @2
                // to path and @3 to name. The string and the array must therefore be changed
                // together.
                String query = "((ContentType == @0) && (InspectorType == @1) && (Path == @2) && (Name == @3))";
                Object[] parameters = new Object[] { contentType, inspectorType, path, name };

                // The server's response replaces the prepared one. ConfigureAwait(true) resumes on
                // the captured context, as in every such await here.
                response = await Client.FindVersionContainerAsync(UserSessionContext, query, parameters, null, raiseUnhandeledResponseErrorCodes).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                // Error message pattern used by most methods: a resource text with the exception
                // message as its argument and the full exception text as details.
                response.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                // Raises the response event with ResponseType.Unhandled and the response that now
                // carries the error message, so handlers see that message.
                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = response }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Saves containers and locks only the ones that already exist. Containers whose GuidKey is
        /// Guid.Empty are left out of check-out and check-in; for example, three containers of
        /// which one is new give two ids. When all are new, the save runs without any lock. On
        /// success the result is the server's save response, with any check-in failure messages
        /// appended.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionContainer>>> SaveVersionContainerAsync(IList<VersionContainer> vcs)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{this.GetType().Name}' is not initialized");
            }

            IGenericResponse<IList<VersionContainer>> response = new GenericResponse<IList<VersionContainer>> { Value = new List<VersionContainer>() };

            try
            {
                // Only containers with a non-empty GuidKey get identifiers, and GetID is called on
                // those alone.
                IList<IIdentifier> ids = vcs.Where(v => v.GuidKey != Guid.Empty).Select(v => v.GetID()).ToList();

                // Check the vc out
                if (ids.Count > 0)
                {
                    // One check-out call covers all existing containers.
                    IGenericResponse<Boolean> responseCheckOut = await Client.CheckOutVersionContainerAsync(UserSessionContext, ids, null, null, false).ConfigureAwait(true);

                    if (responseCheckOut.AnyNonSuccessMessageID)
                    {
                        // After a failed check-out, a check-in for the same ids is sent and its
                        // result ignored. Only the check-out messages go back, with the empty list
                        // as Value.
                        await Client.CheckInVersionContainerAsync(UserSessionContext, ids, null, false).ConfigureAwait(true);

                        response.Messages.AddRange(responseCheckOut.Messages);

                        return response;
                    }
                }

                // The save response becomes the result. The check-in below runs whatever the save
                // returned, because the save response is not checked first.
                response = await Client.SaveVersionContainerAsync(UserSessionContext, vcs).ConfigureAwait(true);

                // Check the vc back in
                if (ids.Count > 0)
                {
                    // Check-in failure messages are appended to the save response, which keeps its
                    // Value.
                    IGenericResponse<Boolean> responseCheckIn = await Client.CheckInVersionContainerAsync(UserSessionContext, ids).ConfigureAwait(true);

                    if (responseCheckIn.AnyNonSuccessMessageID)
                    {
                        response.Messages.AddRange(responseCheckIn.Messages);

                        return response;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex.ToString());

                response.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { ex.Message },
                    Details = ex.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = response }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Deletes the containers with the given ids, with a check-out before and a check-in after.
        /// Unlike SaveVersionContainerAsync, the ids are used as given, with no filtering. The
        /// result is the server's delete response.
        /// </summary>
        public async Task<IGenericResponse<Boolean>> DeleteVersionContainerAsync(IList<IIdentifier> ids)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{this.GetType().Name}' is not initialized");
            }

            IGenericResponse<Boolean> response = new GenericResponse<Boolean>();

            try
            {
                // All ids are checked out in one call. On failure, a check-in for the same ids is
                // sent, its result is ignored, and only the check-out messages are returned.
                IGenericResponse<Boolean> responseCheckOut = await Client.CheckOutVersionContainerAsync(UserSessionContext, ids, null, null, false).ConfigureAwait(true);

                if (responseCheckOut.AnyNonSuccessMessageID)
                {
                    await Client.CheckInVersionContainerAsync(UserSessionContext, ids, null, false).ConfigureAwait(true);

                    response.Messages.AddRange(responseCheckOut.Messages);

                    return response;
                }

                response = await Client.DeleteVersionContainerAsync(UserSessionContext, ids).ConfigureAwait(true);

                // This check-in runs whatever the delete returned, and its result is not added to
                // the response.
                await Client.CheckInVersionContainerAsync(UserSessionContext, ids, null, false).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                response.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = response }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Releases the check-out of containers with a non-empty GuidKey through one uncheck-out
        /// call. New containers are ignored, and an all-new list makes no server call. No check-in
        /// follows. Value is always the empty list; only an uncheck-out failure or a caught
        /// exception adds messages.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionContainer>>> UnlockVersionContainerAsync(IList<VersionContainer> vcs)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{this.GetType().Name}' is not initialized");
            }

            IGenericResponse<IList<VersionContainer>> response = new GenericResponse<IList<VersionContainer>> { Value = new List<VersionContainer>() };

            try
            {
                IList<IIdentifier> ids = vcs.Where(v => v.GuidKey != Guid.Empty).Select(v => v.GetID()).ToList();

                if (ids.Count > 0)
                {
                    IGenericResponse<Boolean> responseCheckOut = await Client.UncheckOutVersionContainerAsync(UserSessionContext, ids).ConfigureAwait(true);

                    if (responseCheckOut.AnyNonSuccessMessageID)
                    {
                        response.Messages.AddRange(responseCheckOut.Messages);

                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                response.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = response }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Copies a version item into the target container as its only content. The target's
        /// branches are replaced by one Main branch holding one new version 1 item with the
        /// source's contents, and the target is then saved. No check-out is done around this save.
        /// On success Value is the saved container returned by the server.
        /// </summary>
        public async Task<IGenericResponse<VersionContainer>> CopyVersionItemAsync(VersionItem viSource, VersionContainer vcTarget)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (viSource == null)
            {
                throw new ArgumentNullException("viSource");
            }

            if (vcTarget == null)
            {
                throw new ArgumentNullException("vcTarget");
            }

            // Value is the caller's vcTarget object itself, so the branch replacement below
            // changes the caller's container even when the save later fails.
            IGenericResponse<VersionContainer> response = new GenericResponse<VersionContainer> { Value = vcTarget };

            try
            {
                // Passes true for raiseUnhandeledResponseErrorCodes. Only the success state of
                // this lookup decides whether the copy goes on; on failure the target is returned
                // unchanged and no messages are added.
                IGenericResponse<IList<VersionContainer>> findResponse = await FindVersionContainerAsync(vcTarget.ContentType, (int)vcTarget.InspectorType, vcTarget.Path, vcTarget.Name, true).ConfigureAwait(true);

                if (findResponse.AnyNonSuccessMessageID)
                {
                    return response;
                }

                // The new item takes its creation comment, credential and location from the target
                // container. It always starts at version 1 with CreateType New, whatever the
                // source's number.
                VersionItem vi = new VersionItem
                {
                    CreateComment = response.Value.CreateComment,
                    CreateCredential = response.Value.CreateCredential,
                    CreateLocation = response.Value.CreateLocation,
                    CreateType = VersionItemCreateType.New,
                    VersionNumber = 1
                };

                IList<VersionItemContent> contents = new List<VersionItemContent>();

                // Source items without loaded contents are fetched again, and the contents of the
                // first returned item are used. An empty result makes Value[0] throw, which ends
                // in the catch as a ServiceError.
                if (viSource.Contents.Count == 0)
                {
                    IGenericResponse<IList<VersionItem>> getResponse = await Client.GetVersionItemAsync(UserSessionContext, new List<IIdentifier> { viSource.GetID() }, true).ConfigureAwait(true);

                    if (getResponse.AnyNonSuccessMessageID)
                    {
                        response.Messages.AddRange(getResponse.Messages);
                        return response;
                    }

                    contents = getResponse.Value[0].Contents;
                }
                else
                {
                    // The source's own content objects are reused, so the loop below also changes
                    // viSource's contents.
                    contents = viSource.Contents;
                }

                // Each content is re-pointed to the new item and stamped with the target's
                // creation data. Its GuidKey is reset to Guid.Empty, the same value this class
                // uses elsewhere to mark containers that are not yet stored.
                foreach (VersionItemContent c in contents)
                {
                    c.GuidKey = Guid.Empty;
                    c.CreateComment = response.Value.CreateComment;
                    c.CreateCredential = response.Value.CreateCredential;
                    c.CreateLocation = response.Value.CreateLocation;
                    c.VersionItem = vi;

                    vi.Contents.Add(c);
                }

                // The single branch is typed by the name of VcsBranchType.Main.
                BranchType bt = new BranchType
                {
                    CreateComment = response.Value.CreateComment,
                    CreateCredential = response.Value.CreateCredential,
                    CreateLocation = response.Value.CreateLocation,
                    Name = VcsBranchType.Main.ToString(),
                };

                Branch br = new Branch
                {
                    CreateComment = response.Value.CreateComment,
                    CreateCredential = response.Value.CreateCredential,
                    CreateLocation = response.Value.CreateLocation,
                    BranchType = bt
                };

                br.VersionItems.Add(vi);

                // Existing branches are dropped, so after saving the target holds exactly one
                // branch with one item.
                response.Value.Branches.Clear();
                response.Value.Branches.Add(br);

                // Saves through Client directly rather than through this class's
                // SaveVersionContainerAsync, so no check-out or check-in happens.
                IGenericResponse<IList<VersionContainer>> saveResponse = await Client.SaveVersionContainerAsync(UserSessionContext, new List<VersionContainer> { response.Value }).ConfigureAwait(true);

                if (saveResponse.AnyNonSuccessMessageID)
                {
                    response.Messages.AddRange(saveResponse.Messages);

                    return response;
                }

                // On success the saved container from the server replaces vcTarget as Value. The
                // save's messages are not copied.
                response.Value = saveResponse.Value[0];
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                response.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = response }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Resolves recipe identifiers to version items in two steps: one OR-combined container
        /// query for all ids, then an in-memory match per id against the returned containers. Each
        /// id must have the Recipe content type and either a tag or a branch, and Path[1] must name
        /// an InspectorType member. Ids without exactly one match are skipped with no message, so
        /// Value can be shorter than ids even though a Success message is added.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionItem>>> GetVersionItemsAsync(IList<IIdentifier> ids)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (ids == null)
            {
                throw new ArgumentNullException("ids");
            }

            IGenericResponse<IList<VersionItem>> viReturn = new GenericResponse<IList<VersionItem>> { Value = new List<VersionItem>() };

            try
            {
                List<Object> parameters = new List<Object>();
                int parameterIndex = 0;
                String query = "";

                foreach (IIdentifier id in ids)
                {
                    // Validation errors are thrown inside try, so the caller receives them as a
                    // ServiceError message, not as an exception. The content type check ignores
                    // case.
                    if (string.IsNullOrEmpty(id.ContentType) ||
                        !id.ContentType.Equals(VersionContainerContentType.Recipe.ToString(), StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new ArgumentOutOfRangeException("id", "Invalid container type");
                    }

                    // An id needs a tag or at least one branch entry. When both exist, the branch
                    // takes priority below.
                    if (String.IsNullOrEmpty(id.Tag) && id.Branch.Count == 0)
                    {
                        throw new ArgumentOutOfRangeException("id", "Invalid id due to missing version information");
                    }

                    // Path[1] holds the inspector type's enum member name. A Path with fewer than
                    // two entries, or an unknown name, throws and ends as a ServiceError.
                    int inspectorType = (int)(InspectorType)Enum.Parse(typeof(InspectorType), id.Path[1]);

                    // Clauses after the first are joined with " || ".
                    query += String.IsNullOrEmpty(query) ? "" : " || ";
                    // Arguments are evaluated left to right, so each id consumes three consecutive
                    // indexes. The first id gives @0, @1 and @2, and the second gives @3, @4 and
                    // @5, matching the three values added below in the same order.
                    query += String.Format("((ContentType == @{0}) && (InspectorType == @{1}) && (Name == @{2}))", parameterIndex++, parameterIndex++, parameterIndex++);
                    parameters.Add(id.ContentType);
                    parameters.Add(inspectorType);
                    parameters.Add(id.Name);
                }

                // Find the containers
                IGenericResponse<IList<VersionContainer>> vcResponse = await Client.FindVersionContainerAsync(UserSessionContext, query, parameters.ToArray()).ConfigureAwait(true);

                if (vcResponse.AnyNonSuccessMessageID)
                {
                    viReturn.Messages.AddRange(vcResponse.Messages);
                    return viReturn;
                }

                // Rebuilt for every id; each lambda captures that iteration's id and
                // inspectorType.
                Expression<Func<VersionContainer, Boolean>> filter = null;

                foreach (IIdentifier id in ids)
                {
                    int inspectorType = (int)(InspectorType)Enum.Parse(typeof(InspectorType), id.Path[1]);

                    // With exactly two Path entries, the container path is not compared.
                    // Otherwise, the entries after the second are joined with "/" and compared to
                    // the container's Path trimmed of spaces, tabs and slashes. For example, for
                    // Path [p, TypeA, a, b], a container Path of "/a/b/" matches as "a/b".
                    if (id.Path.Count == 2)
                    {
                        filter = x => x.ContentType == id.ContentType &&
                                      (int)x.InspectorType == inspectorType &&
                                      x.Name == id.Name;
                    }
                    else
                    {
                        filter = x => x.ContentType == id.ContentType &&
                                      (int)x.InspectorType == inspectorType &&
                                      x.Path.Trim(' ', '\t', '/', '\\') == String.Join("/", id.Path.Skip(2).Take(id.Path.Count - 1).ToArray()) &&
                                      x.Name == id.Name;
                    }

                    // AsQueryable lets the expression filter run over the in-memory list. Only the
                    // first matching container is used.
                    VersionContainer vc = vcResponse.Value.AsQueryable().Where(filter).FirstOrDefault();

                    if (vc != null)
                    {
                        // Version...
                        if (id.Branch.Count > 0)
                        {
                            // Branch lookup across all branches of the container: items whose
                            // branch type name equals id.Branch[0], ignoring case, and whose
                            // VersionNumber equals id.VersionNumber. This reads each item's Branch
                            // back-reference.
                            List<VersionItem> vis = vc.Branches.SelectMany(b => b.VersionItems.Where(vi1 => vi1.Branch.BranchType.Name.Equals(id.Branch[0], StringComparison.CurrentCultureIgnoreCase) &&
                                                                                                            vi1.VersionNumber == id.VersionNumber)).ToList();

                            // No issues, as long as the query returned one match.
                            if (vis.Count == 1)
                            {
                                // Zero or several matches leave this id out of Value without any
                                // message.
                                viReturn.Value.Add(vis[0]);
                            }
                        }
                        else
                        {
                            // Tag lookup: items carrying any tag whose TagType name equals id.Tag.
                            // This comparison is case-sensitive, unlike the branch name comparison
                            // above.
                            List<VersionItem> vis = vc.Branches.SelectMany(b => b.VersionItems.Where(vi2 => vi2.Tags.Any(t => t.TagType.Name.Equals(id.Tag)))).ToList();

                            // No issues, as long as the query returned one match.
                            if (vis.Count == 1)
                            {
                                viReturn.Value.Add(vis[0]);
                            }
                        }
                    }
                }

                // Success is added even when some ids found no item, so callers must compare
                // Value's count with the ids to detect misses.
                viReturn.Messages.Add(Message.Success);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                viReturn.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = viReturn }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return viReturn;
        }

        /// <summary>
        /// Fetches full version items for a list in one batch call. If the batch reports any
        /// non-success, it retries one item at a time and stops at the first item that fails. On
        /// batch success only the items are copied, not the batch's messages.
        /// GetVersionItemContentAsync differs: it uses the base overload, copies batch messages and
        /// rethrows exceptions.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionItem>>> GetVersionItemContentAsyn(IList<VersionItem> viSource)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (viSource == null)
            {
                throw new ArgumentNullException("viSource");
            }

            IGenericResponse<IList<VersionItem>> viReturn = new GenericResponse<IList<VersionItem>> { Value = new List<VersionItem>() };

            try
            {
                IGenericResponse<IList<VersionItem>> viCache = await Client.GetVersionItemAsync(UserSessionContext, viSource.Select(x => x.GetID()).ToList(), true, null, false).ConfigureAwait(true);
        
                if (viCache.AnyNonSuccessMessageID)
                {
                    // Fallback loop: items are requested singly, in viSource order.
                    foreach (VersionItem v2 in viSource)
                    {
                        IGenericResponse<IList<VersionItem>> vi = await Client.GetVersionItemAsync(UserSessionContext, new List<IIdentifier>() { v2.GetID() }, true).ConfigureAwait(true);

                        // Any messages, we return.
                        if (vi.AnyNonSuccessMessageID)
                        {
                            viReturn.Messages.AddRange(vi.Messages);
                            // Items gathered for earlier sources stay in Value alongside the
                            // failing item's messages.
                            return viReturn;
                        }

                        foreach (VersionItem v3 in vi.Value)
                        {
                            viReturn.Value.Add(v3);
                        }
                    }
                }
                else
                {
                    foreach (VersionItem v in viCache.Value)
                    {
                        viReturn.Value.Add(v);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                viReturn.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = viReturn }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return viReturn;
        }

        /// <summary>
        /// Adds a version item to its container, found through vi.Branch.VersionContainer, with a
        /// check-out before and a check-in after. A missing Branch or VersionContainer throws and
        /// ends as a ServiceError. The result is the server's add response, and the result of the
        /// final check-in is not checked.
        /// </summary>
        public async Task<IGenericResponse<VersionItem>> AddVersionItemAsync(VersionItem vi)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (vi == null)
            {
                throw new ArgumentNullException("vi");
            }

            IGenericResponse<VersionItem> returnvi = new GenericResponse<VersionItem>();

            try
            {
                IIdentifier vcId = vi.Branch.VersionContainer.GetID();

                // On check-out failure, a check-in for the same container is sent, its result is
                // ignored, and only the check-out messages are returned.
                IGenericResponse<Boolean> responseCheckout = await Client.CheckOutVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }, null, null, false).ConfigureAwait(true);
                if (responseCheckout.AnyNonSuccessMessageID)
                {
                    await Client.CheckInVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }, null, false).ConfigureAwait(true);

                    returnvi.Messages.AddRange(responseCheckout.Messages);

                    return returnvi;
                }

                // The add response becomes the result. If the add throws, the catch runs and no
                // check-in is sent.
                returnvi = await Client.AddVersionItemAsync(UserSessionContext, vi).ConfigureAwait(true);

                await Client.CheckInVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }).ConfigureAwait(true);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                returnvi.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = returnvi }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return returnvi;
        }

        /// <summary>
        /// Restores an older version item as a new Restore item in the same container. The new
        /// item's comment is built from a resource format with the source id, this host's name and
        /// the current user credentials, and is capped at 255 characters. Unlike Add and Delete,
        /// the check-in runs whether or not the check-out succeeded, and its failure messages are
        /// appended.
        /// </summary>
        public async Task<IGenericResponse<VersionItem>> RestoreVersionItemAsync(VersionItem sourceVersion)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (sourceVersion == null)
            {
                throw new ArgumentNullException("sourceVersion");
            }

            IGenericResponse<VersionItem> returnvi = new GenericResponse<VersionItem>();

            try
            {
                IIdentifier vcId = sourceVersion.Branch.VersionContainer.GetID();

                IGenericResponse<Boolean> responseCheckOut = await Client.CheckOutVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }, null, null, false).ConfigureAwait(true);
                if (responseCheckOut.AnyNonSuccessMessageID)
                {
                    returnvi.Messages.AddRange(responseCheckOut.Messages);
                }
                else
                {
                    // The credentials come from the user-management session client held by the
                    // shared session client manager.
                    String targetUser = base.SessionClientManager.Get<Obletra.CPV.Service.UserManagement.Grpc.Client.UserManagementGrpcSessionClient>().LastUserAccountCredentials;
                    String comment = String.Format(CultureInfo.CurrentCulture, Properties.Resources.Str_Info_RestoreVersionItem_Comment, sourceVersion.GetID().ToString("[Name]@/[Branch]/[VersionNumber]"), CPVNetwork.GetHostname(), targetUser);

                    // Keeps the first 255 characters; for example, a 300-character comment loses
                    // its last 45.
                    if (comment.Length > 255)
                    {
                        comment = comment.Substring(0, 255);
                    }

                    // The target item carries only creation metadata and CreateType Restore. The
                    // server call receives it together with the source version.
                    VersionItem currentTarget = new VersionItem
                    {
                        CreateComment = comment,
                        CreateCredential = targetUser,
                        CreateLocation = CPVNetwork.GetHostname(),
                        CreateType = VersionItemCreateType.Restore,
                    };

                    returnvi = await Client.RestoreVersionItemAsync(UserSessionContext, sourceVersion, currentTarget).ConfigureAwait(true);
                }

                // Runs on both paths, so after a failed check-out the check-in is still sent, and
                // its failure messages follow the check-out messages.
                IGenericResponse<Boolean> responseCheckin = await Client.CheckInVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }).ConfigureAwait(true);
                if (responseCheckin.AnyNonSuccessMessageID)
                {
                    returnvi.Messages.AddRange(responseCheckin.Messages);
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                returnvi.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = returnvi }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return returnvi;
        }

        /// <summary>
        /// Applies a tag within its version item's container, reached through
        /// tag.VersionItem.Branch.VersionContainer. applyType is passed to the server unchanged.
        /// Unlike the other write methods, a failed check-out returns its messages without sending
        /// any check-in.
        /// </summary>
        public async Task<IGenericResponse<VersionItem>> ApplyTagAsync(Tag tag, VcsTagApplyType applyType)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service '{GetType().Name}' is not initialized");
            }

            if (tag == null)
            {
                throw new ArgumentNullException("tag");
            }

            IGenericResponse<VersionItem> returnvi = new GenericResponse<VersionItem>();

            try
            {
                IIdentifier vcId = tag.VersionItem.Branch.VersionContainer.GetID();

                IGenericResponse<Boolean> responseCheckOut = await Client.CheckOutVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }, null, null, false).ConfigureAwait(true);
                if (responseCheckOut.AnyNonSuccessMessageID)
                {
                    returnvi.Messages.AddRange(responseCheckOut.Messages);
                }
                else
                {

                    returnvi = await Client.ApplyTagAsync(UserSessionContext, tag, applyType).ConfigureAwait(true);

                    // Check-in failure messages are appended to the apply-tag response, which
                    // keeps its Value.
                    IGenericResponse<Boolean> responseCheckIn = await Client.CheckInVersionContainerAsync(UserSessionContext, new List<IIdentifier>() { vcId }).ConfigureAwait(true);
                    if (responseCheckIn.AnyNonSuccessMessageID)
                    {
                        returnvi.Messages.AddRange(responseCheckIn.Messages);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                returnvi.Messages.Add(new Message
                {
                    Text = Properties.Resources.Str_Error_InternalError,
                    Arguments = new List<String> { e.Message },
                    Details = e.ToString(),
                    ID = MessageID.ServiceError,
                    Level = MessageLevel.SYSTEM_ERROR
                });

                await OnResponseAsync(new GrpcClientResponseEventArgs { MessageID = MessageID.ServiceError, ResponseType = ResponseType.Unhandled, Response = returnvi }).ConfigureAwait(true);
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return returnvi;
        }

        /// <summary>
        /// Resolves a recipe's stored container GUID and version GUID and reports on that version.
        /// It returns the container and item, whether the item is the highest-numbered in its
        /// branch of an active Recipe container of the expected inspector type (IsAccessable),
        /// whether this host holds the container's lock, and whether the item is the last of its
        /// branch list (IsLatest). The found item is also stored in recipe.Tag.
        /// </summary>
        public async Task<IGenericResponse<UpdateRecipeInformation>> GetVersionItemInformationAsync(XComFileSystem.RecipeConfig.Recipe recipe)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic is not initialized");
            }

            IGenericResponse<UpdateRecipeInformation> response = new GenericResponse<UpdateRecipeInformation>();
            response.Value = new UpdateRecipeInformation();

            try
            {
                // Container exists?
                IGenericResponse<IList<VersionContainer>> viContainerResponse =
                    await FindVersionContainerAsync("(GuidKey == @0)", new object[] { recipe.CrtContainerGuid }).ConfigureAwait(true);

                // The lookup above binds to the inherited overload that takes a filter string and
                // parameters, since this class declares only a five-argument
                // FindVersionContainerAsync.
                if (viContainerResponse.AnyNonSuccessMessageID)
                {
                    response.Messages.AddRange(viContainerResponse.Messages);
                    return response;
                }

                // Only the first container found is used. If none is found, an ItemNotFound
                // message naming the container GUID is returned.
                response.Value.VersionContainer = viContainerResponse.Value.FirstOrDefault();

                // Container not exists, so do no longer
                if (response.Value.VersionContainer == null)
                {
                    response.Messages.Add(new Message
                    {
                        ID = MessageID.ItemNotFound,
                        Level = MessageLevel.SYSTEM_ERROR,
                        Text = String.Format(Properties.Resources.CrtVersionContainerDoNotExist, recipe.CrtContainerGuid),
                    });

                    return response;
                }

                // Version exits?
                response.Value.VersionItem = response.Value.VersionContainer.Branches
                    .SelectMany(b => b.VersionItems.Where(vi => vi.GuidKey.Equals(recipe.CrtVersionGuid))).FirstOrDefault();

                // Versions not exists?
                if (response.Value.VersionItem == null)
                {
                    response.Messages.Add(new Message
                    {
                        ID = MessageID.ItemNotFound,
                        Level = MessageLevel.SYSTEM_ERROR,
                        Text = String.Format(Properties.Resources.CrtVersionItemDoNotExist, recipe.CrtVersionGuid, response.Value.VersionContainer.GetID().ToString("[Name]")),
                    });

                    return response;
                }

                // recipe.Tag is set as soon as the item is found, before the remaining checks.
                recipe.Tag = response.Value.VersionItem;

                // Provide information about the version item  
                IEnumerable<VersionItem> viLatest = viContainerResponse.Value.Where(vc => vc.ContentType.Equals(VersionContainerContentType.Recipe.ToString(), StringComparison.CurrentCultureIgnoreCase) &&
                                                                                          (_businessLogic == null || vc.InspectorType == _businessLogic.InspectorType) &&
                                                                                          vc.Status.IsActive)
                    .SelectMany(vc => vc.Branches.SelectMany(b => b.VersionItems.OrderByDescending(v => v.VersionNumber).Take(1)));

                // versions holds, for every branch of each looked-up container that is an active
                // Recipe container of the expected inspector type, the item with the highest
                // VersionNumber.
                List<VersionItem> versions = new List<VersionItem>();
                versions.AddRange(viLatest);
                // Sort for name ascending
                versions.Sort((a, b) =>
                {
                    // String.CompareTo compares using the current culture.
                    return a.Branch.VersionContainer.Name.CompareTo(b.Branch.VersionContainer.Name);
                });

                // For example, a branch with versions 1, 2 and 3 and a recipe pointing at version
                // 2 gives false. A container that is inactive, not a Recipe, or of another
                // inspector type also gives false.
                response.Value.IsAccessable = versions.Any(x => x.GuidKey == recipe.CrtVersionGuid);
                if (!response.Value.IsAccessable)
                {
                    // A false IsAccessable adds an informational message with ID Ok, and the
                    // method continues.
                    response.Messages.Add(new Message
                    {
                        ID = MessageID.Ok,
                        Level = MessageLevel.FUNCTIONAL_INFO,
                        Text = Properties.Resources.CrtRefreshRecipe,
                    });
                }

                // Compares only the lock's CreateLocation with the host name, ignoring case.
                // CheckOutVersionContainerAsync also accepts the machine name.
                response.Value.IsCheckOutByThisHost = response.Value.VersionContainer.Lock != null && response.Value.VersionContainer.Lock.CreateLocation.Equals(CPVNetwork.GetHostname(), StringComparison.CurrentCultureIgnoreCase);

                // The branch's latest item here is the last entry of its VersionItems list in the
                // order returned, not the highest VersionNumber used for IsAccessable. The two
                // flags can therefore differ when that list is not ordered by number.
                VersionItem viSelectedLatest = response.Value.VersionContainer.Branches.Where(b => b.GuidKey.Equals(response.Value.VersionItem.Branch.GuidKey))
                    ?.Select(b => b.VersionItems.Last()).FirstOrDefault();

                // False when no branch matches the item's Branch GuidKey.
                response.Value.IsLatest = viSelectedLatest != null && response.Value.VersionItem.GuidKey.Equals(viSelectedLatest.GuidKey);
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                // This catch raises no OnResponseAsync and uses no resource text; the message text
                // is the full exception text.
                response.Messages.Add(new Message { ID = MessageID.ServiceError, Level = MessageLevel.SYSTEM_ERROR, Text = e.ToString() });

                return response;
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Same GUID lookup as GetVersionItemInformationAsync, but it returns just the version item
        /// and stores it in recipe.Tag. Only the first container is searched, and both not-found
        /// cases use ServiceError as the message ID rather than ItemNotFound.
        /// </summary>
        public async Task<IGenericResponse<VersionItem>> GetVersionItemAsync(XComFileSystem.RecipeConfig.Recipe recipe)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic is not initialized");
            }

            IGenericResponse<VersionItem> response = new GenericResponse<VersionItem>();

            try
            {
                // Container exists?
                IGenericResponse<IList<VersionContainer>> viContainerResponse =
                    await FindVersionContainerAsync("(GuidKey == @0)", new object[] { recipe.CrtContainerGuid }).ConfigureAwait(true);

                if (viContainerResponse.AnyNonSuccessMessageID)
                {
                    response.Messages.AddRange(viContainerResponse.Messages);
                    return response;
                }
                // Container not exists
                if (viContainerResponse.Value.Count == 0)
                {
                    response.Messages.Add(new Message
                    {
                        ID = MessageID.ServiceError,
                        Level = MessageLevel.SYSTEM_ERROR,
                        Text = String.Format(Properties.Resources.CrtVersionContainerDoNotExist, recipe.CrtContainerGuid),
                    });

                    return response;
                }

                // Versions not exits?
                VersionItem viSelected = viContainerResponse.Value[0].Branches
                    .SelectMany(b => b.VersionItems.Where(vi => vi.GuidKey == recipe.CrtVersionGuid)).FirstOrDefault();

                // Versions not exists?
                if (viSelected == null)
                {
                    response.Messages.Add(new Message
                    {
                        ID = MessageID.ServiceError,
                        Level = MessageLevel.SYSTEM_ERROR,
                        Text = String.Format(Properties.Resources.CrtVersionItemDoNotExist, recipe.CrtVersionGuid, viContainerResponse.Value[0].GetID().ToString("[Name]")),
                    });

                    return response;
                }

                // Tag is set only once the item is found; on the failure paths recipe.Tag keeps
                // its earlier value.
                recipe.Tag = viSelected;

                response.Value = viSelected;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                response.Messages.Add(new Message { ID = MessageID.ServiceError, Level = MessageLevel.SYSTEM_ERROR, Text = e.ToString() });

                return response;
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return response;
        }

        /// <summary>
        /// Same batch-then-one-by-one fetch as GetVersionItemContentAsyn, but through the base
        /// client's three-argument GetVersionItemAsync. On batch success the batch's messages are
        /// copied too. Exceptions are logged and rethrown rather than turned into messages. A null
        /// viSource makes Select throw inside try, and that exception is rethrown the same way.
        /// </summary>
        public async Task<IGenericResponse<IList<VersionItem>>> GetVersionItemContentAsync(IList<VersionItem> viSource)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service is not initialized");
            }

            IGenericResponse<IList<VersionItem>> viReturns = new GenericResponse<IList<VersionItem>>();
            viReturns.Value = new List<VersionItem>();

            try
            {
                // No ConfigureAwait here. A plain await also resumes on the captured context,
                // matching ConfigureAwait(true) elsewhere.
                IGenericResponse<IList<VersionItem>> viCache = await base.GetVersionItemAsync(viSource.Select(x => x.GetID()).ToList(), true, true);
          
                if (viCache.AnyNonSuccessMessageID)
                {
                    // Go one by one...
                    foreach (VersionItem v2 in viSource)
                    {
                        IGenericResponse<IList<VersionItem>> vi = await base.GetVersionItemAsync(new List<IIdentifier>() { v2.GetID() }, true, true).ConfigureAwait(true);

                        // Any messages, we return.
                        if (vi.AnyNonSuccessMessageID)
                        {
                            viReturns.Messages.AddRange(vi.Messages);
                            // Returns the items gathered so far together with the failing item's
                            // messages.
                            return viReturns;
                        }

                        foreach (VersionItem v3 in vi.Value)
                        {
                            viReturns.Value.Add(v3);
                        }
                    }
                }
                else
                {
                    viReturns.Messages.AddRange(viCache.Messages);

                    foreach (VersionItem v in viCache.Value)
                    {
                        viReturns.Value.Add(v);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                // throw without an operand keeps the original stack trace, and the finally still
                // writes the exit trace.
                throw;
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return viReturns;
        }

        /// <summary>
        /// Checks out the container of the recipe's version item with the given lock info. The item
        /// is found through GetVersionItemAsync(recipe), whose messages are copied on failure,
        /// including when the container or version is missing. A container already locked from this
        /// host counts as checked out. Value is set to true only on these success paths.
        /// </summary>
        public async Task<IGenericResponse<Boolean>> CheckOutVersionContainerAsync(XComFileSystem.RecipeConfig.Recipe recipe, Lock lockinfo)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service 'Activity Log' is not initialized");
            }

            IGenericResponse<Boolean> vcReturn = new GenericResponse<Boolean>();

            try
            {
                IGenericResponse<VersionItem> responseItem = await GetVersionItemAsync(recipe);

                if (responseItem.AnyNonSuccessMessageID)
                {
                    foreach (IMessage message in responseItem.Messages)
                    {
                        vcReturn.Messages.Add(message);
                    }

                    return vcReturn;
                }

                recipe.Tag = responseItem.Value;
                // Relies on the item returned by GetVersionItemAsync having its Branch and
                // VersionContainer back-references filled in. A missing link throws and ends in
                // the catch below as a ServiceError.
                VersionContainer vcSelected = responseItem.Value.Branch.VersionContainer;

                // Perhaps the container is locked by calling host?
                // Because of any error during save the container requested for check-out was already checked-out by this host.
                if (vcSelected.Lock != null)
                {
                    // The container is already locked by this host
                    if (vcSelected.Lock.CreateLocation.Equals(CPVNetwork.GetHostname(), StringComparison.CurrentCultureIgnoreCase) ||
                        // Due to any confusing servers' implementations the call s more often as getting filled with host's ip or server name instead of hostname
                        vcSelected.Lock.CreateLocation.Equals(System.Environment.MachineName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Returns true without a server call; lockinfo is not sent, and the
                        // existing lock stays as it is.
                        vcReturn.Value = true;

                        return vcReturn;
                    }
                }

                // Sends the check-out through the base overload with the container's id and
                // lockinfo. Any failure messages are copied one by one.
                IGenericResponse<Boolean> response = await base.CheckOutVersionContainerAsync(new List<IIdentifier> { vcSelected.GetID() }, lockinfo, true);

                if (response.AnyNonSuccessMessageID)
                {
                    foreach (IMessage message in response.Messages)
                    {
                        vcReturn.Messages.Add(message);
                    }

                    return vcReturn;
                }

                vcReturn.Value = true;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                // As in the other recipe methods, the catch returns the exception text as a
                // message without raising OnResponseAsync.
                vcReturn.Messages.Add(new Message { ID = MessageID.ServiceError, Level = MessageLevel.SYSTEM_ERROR, Text = e.ToString() });
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return vcReturn;
        }

        /// <summary>
        /// Checks in one container through the base client and returns that response as it is, with
        /// its Value and messages. If an exception occurs, a ServiceError message is added instead.
        /// </summary>
        public async Task<IGenericResponse<Boolean>> CheckInVersionContainerAsync(VersionContainer vcs)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(String.Format("Entering {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
            }

            if (!IsInit)
            {
                throw new ApplicationException($"The business logic service 'Activity Log' is not initialized");
            }

            IGenericResponse<Boolean> vcReturn = new GenericResponse<Boolean>();

            try
            {

                // A null container gives Value false with no message and no server call.
                if (vcs != null)
                {
                    return await base.CheckInVersionContainerAsync(new List<IIdentifier> { vcs.GetID() }, true);
                }

            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());

                vcReturn.Messages.Add(new Message { ID = MessageID.ServiceError, Level = MessageLevel.SYSTEM_ERROR, Text = e.ToString() });
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(String.Format("Exiting {0}.{1}({2})", MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, MethodInfo.GetCurrentMethod().GetGenericArguments().Select(x => $"{x.Name},")));
                }
            }

            return vcReturn;
        }

        #endregion
    }
}

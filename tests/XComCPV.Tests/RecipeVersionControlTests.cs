/*
 * Exercises RecipeVersionControlBusinessLogic against the server of a CpvFixture. InitializeAsync
 * logs on as "operator" from this host before each test, and Dispose resets the shared LogManager
 * writer and threshold before disposing the fixture. SavedRecipe builds and saves a container, and
 * Find reads one back by path and name. Id builds identifiers whose path is content type,
 * inspector type, then folder segments. RecipeOf turns a version item into the Recipe reference
 * taken by the recipe-state methods. The tests cover saving, locks held by another host, copying,
 * lookup by number or tag, contents, adding, restoring, tagging, argument checks and a connection
 * lost mid-call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obletra.CPV.Core.Model.Base;
using Obletra.CPV.Core.Model.Service;
using Obletra.CPV.Server;
using Obletra.CPV.Service.VersionControl.Interf;
using XComCPV.Properties;
using XComCPV.Service;
using XCore.Logging;
using XComFileSystem.RecipeConfig;
using Xunit;

namespace XComCPV.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own fixture and server,
    /// and saved recipes do not carry over.
    /// </summary>
    public sealed class RecipeVersionControlTests : IAsyncLifetime, IDisposable
    {
        private static readonly string Recipe = VersionContainerContentType.Recipe.ToString();
        private readonly CpvFixture _fixture = new CpvFixture();
        private RecipeVersionControlBusinessLogic _vcs;

        public async Task InitializeAsync()
        {
            await _fixture.Cpv.UserManagementBusinessLogic.LogonAsync("operator", CPVNetwork.GetHostname());
            _vcs = _fixture.Cpv.RecipeVersionControlBusinessLogic;
        }

        public Task DisposeAsync()
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The connection-loss test replaces the writer and threshold on the static LogManager.
            // Resetting them here keeps that stopper from affecting later tests.
            LogManager.Writer = Console.Error;
            LogManager.Threshold = Level.Info;
            _fixture.Dispose();
        }

        /// <summary>
        ///     A saved recipe container whose main branch holds one version per content text.
        /// </summary>
        private async Task<VersionContainer> SavedRecipe(string path, string name, params string[] versions)
        {
            VersionContainer vc = new VersionContainer { ContentType = Recipe, InspectorType = InspectorType.CPV_CLIENT, Path = path, Name = name };
            Branch main = new Branch { BranchType = new BranchType { Name = VcsBranchType.Main.ToString() } };
            // Version numbers follow the order of the texts, each version holding one content. For
            // example, ("v1", "v2") saves version 1 "v1" and version 2 "v2".
            for (int i = 0; i < versions.Length; i++)
            {
                VersionItem vi = new VersionItem { VersionNumber = i + 1 };
                vi.Contents.Add(new VersionItemContent { Data = Encoding.UTF8.GetBytes(versions[i]) });
                main.VersionItems.Add(vi);
            }
            vc.Branches.Add(main);
            IGenericResponse<IList<VersionContainer>> response = await _vcs.SaveVersionContainerAsync(new List<VersionContainer> { vc });
            // A successful save returns no messages at all. GetVersionItemsAsync, by contrast,
            // returns a single Ok message.
            Assert.Empty(response.Messages);
            return response.Value.Single();
        }

        private async Task<VersionContainer> Find(VersionContainer vc)
        {
            // SingleOrDefault gives null when no container matches and throws if more than one
            // does.
            return (await _vcs.FindVersionContainerAsync(Recipe, (int)InspectorType.CPV_CLIENT, vc.Path, vc.Name, true)).Value.SingleOrDefault();
        }

        private static Identifier Id(string name, string folder = null, string tag = null, int version = 0)
        {
            List<string> path = new List<string> { Recipe, InspectorType.CPV_CLIENT.ToString() };
            // For example, folder "Bottles/Glass" gives the path [Recipe, CPV_CLIENT, "Bottles",
            // "Glass"], and a null folder adds nothing.
            path.AddRange(folder == null ? new string[0] : folder.Split('/'));
            // With a tag, the branch list is empty so the lookup goes by tag. Otherwise it is
            // "main" with the given number, and version 0 when none is given. The lookup test
            // shows "main" finding the branch saved as "Main".
            return new Identifier { ContentType = Recipe, Path = path, Name = name, Tag = tag, VersionNumber = version, Branch = tag == null ? new List<string> { "main" } : new List<string>() };
        }

        private static string Texts(IEnumerable<VersionItem> items)
        {
            // Versions are separated by "|" and the contents within a version by ",", so two
            // one-content versions read "v1|v2".
            return string.Join("|", items.Select(i => string.Join(",", i.Contents.Select(c => Encoding.UTF8.GetString(c.Data)))));
        }

        private static Recipe RecipeOf(VersionItem vi)
        {
            // The item's Branch.VersionContainer must be set. The containers returned by
            // SavedRecipe and Find carry it.
            return new Recipe { CrtContainerGuid = vi.Branch.VersionContainer.GuidKey, CrtVersionGuid = vi.GuidKey };
        }

        [Fact]
        public async Task Containers_AreSavedFoundUnlockedAndDeleted()
        {
            VersionContainer vc = await SavedRecipe("Bottles/Glass", "Bottle", "v1");
            Assert.NotEqual(Guid.Empty, vc.GuidKey);
            Assert.True(vc.Status.IsActive);
            // A container saved under "Bottles/Glass" is not found under "Bottles", so the path is
            // matched whole.
            Assert.Null(await Find(new VersionContainer { Path = "Bottles", Name = "Bottle" }));

            vc.CreateComment = "changed";
            // Saving a container that already has a GuidKey updates it instead of adding another
            // one.
            Assert.Empty((await _vcs.SaveVersionContainerAsync(new List<VersionContainer> { vc })).Messages);
            VersionContainer found = await Find(vc);
            Assert.Equal("changed", found.CreateComment);
            Assert.Null(found.Lock);

            Assert.True((await _vcs.CheckOutVersionContainerAsync(new List<IIdentifier> { vc.GetID() }, null, true)).Value);
            Assert.NotNull((await Find(vc)).Lock);
            Assert.Empty((await _vcs.UnlockVersionContainerAsync(new List<VersionContainer> { vc })).Messages);
            Assert.Null((await Find(vc)).Lock);

            Assert.True((await _vcs.DeleteVersionContainerAsync(new List<IIdentifier> { vc.GetID() })).Value);
            Assert.Null(await Find(vc));
        }

        [Fact]
        public async Task ContainerLockedByAnotherLocation_RefusesEveryChange_AndKeepsTheLock()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1");
            // A second client on the same server logs on as another user from "OTHER-HOST" and
            // checks the container out. Its lock outlives that client's disposal.
            using (CPVBusinessLogic other = CpvFixture.Connect(CpvFixture.Address, _fixture.Port))
            {
                await other.UserManagementBusinessLogic.LogonAsync("other", "OTHER-HOST");
                Assert.True((await other.RecipeVersionControlBusinessLogic.CheckOutVersionContainerAsync(RecipeOf(vc.Branches[0].VersionItems[0]), null)).Value);
            }

            // Each refused change gives exactly one ItemLocked message, and the last assertion
            // shows the other host still holds the lock.
            Assert.Equal(MessageID.ItemLocked, (await _vcs.SaveVersionContainerAsync(new List<VersionContainer> { vc })).Messages.Single().ID);
            Assert.Equal(MessageID.ItemLocked, (await _vcs.DeleteVersionContainerAsync(new List<IIdentifier> { vc.GetID() })).Messages.Single().ID);
            Assert.Equal(MessageID.ItemLocked, (await _vcs.UnlockVersionContainerAsync(new List<VersionContainer> { vc })).Messages.Single().ID);
            IGenericResponse<bool> checkOut = await _vcs.CheckOutVersionContainerAsync(RecipeOf(vc.Branches[0].VersionItems[0]), null);
            Assert.False(checkOut.Value);
            Assert.Equal(MessageID.ItemLocked, checkOut.Messages.Single().ID);
            Assert.Equal("OTHER-HOST", (await Find(vc)).Lock.CreateLocation);
        }

        [Fact]
        public async Task CopyVersionItem_GivesTheTargetOneMainBranchWithVersionOne()
        {
            VersionContainer source = await SavedRecipe("", "Source", "v1", "v2");
            VersionContainer target = new VersionContainer { ContentType = Recipe, InspectorType = InspectorType.CPV_CLIENT, Path = "Copies", Name = "Target" };

            // Version 2 of the source is copied into a new container. The copy is renumbered to
            // version 1 on a single Main branch but keeps the "v2" content.
            IGenericResponse<VersionContainer> copy = await _vcs.CopyVersionItemAsync((await Find(source)).Branches[0].VersionItems[1], target);

            Assert.Empty(copy.Messages);
            VersionItem vi = Assert.Single(Assert.Single(copy.Value.Branches).VersionItems);
            Assert.Equal(1, vi.VersionNumber);
            Assert.Equal(VcsBranchType.Main.ToString(), vi.Branch.BranchType.Name);
            Assert.Equal("v2", Texts((await _vcs.GetVersionItemContentAsync(new List<VersionItem> { vi })).Value));
        }

        [Fact]
        public async Task GetVersionItems_FindsByBranchAndNumberOrByTag_InTheIdsFolder()
        {
            // Three containers share the name Bottle: one at the root, one at "/Bottles/Glass/"
            // and one at "Cans". Version 1 of the glass one is tagged Release.
            await SavedRecipe("", "Bottle", "root v1");
            VersionContainer bottles = await SavedRecipe("/Bottles/Glass/", "Bottle", "glass v1", "glass v2");
            await SavedRecipe("Cans", "Bottle", "cans v1");
            VersionItem v1 = (await Find(bottles)).Branches[0].VersionItems[0];
            await _vcs.ApplyTagAsync(new Tag { TagType = new TagType { Name = "Release" }, VersionItem = v1 }, VcsTagApplyType.Apply);

            // The fourth id names folder "Bottles", where nothing is saved, and is dropped without
            // a message. The other three come back in id order: root v1, glass v2, and glass v1
            // found through its tag.
            IGenericResponse<IList<VersionItem>> items = await _vcs.GetVersionItemsAsync(new List<IIdentifier>
            {
                Id("Bottle", version: 1), Id("Bottle", "Bottles/Glass", version: 2), Id("Bottle", "Bottles/Glass", tag: "Release"), Id("Bottle", "Bottles", version: 1)
            });

            Assert.Equal(MessageID.Ok, items.Messages.Single().ID);
            Assert.Equal(new[] { ("", 1), ("/Bottles/Glass/", 2), ("/Bottles/Glass/", 1) }, items.Value.Select(i => (i.Branch.VersionContainer.Path, i.VersionNumber)));
            Assert.Equal(v1.GuidKey, items.Value[2].GuidKey);
        }

        [Fact]
        public async Task GetVersionItems_RefusesIdsOfAnotherTypeOrWithoutVersion()
        {
            // One id of another content type, or with neither a branch nor a tag, fails the whole
            // request. It gives a ServiceError and an empty list even though the first id is
            // valid.
            Identifier other = Id("Bottle", version: 1);
            other.ContentType = "Report";
            Identifier noVersion = Id("Bottle");
            noVersion.Branch.Clear();

            foreach (Identifier id in new[] { other, noVersion })
            {
                IGenericResponse<IList<VersionItem>> items = await _vcs.GetVersionItemsAsync(new List<IIdentifier> { Id("Bottle", version: 1), id });
                Assert.Equal(MessageID.ServiceError, items.Messages.Single().ID);
                Assert.Empty(items.Value);
            }
        }

        [Fact]
        public async Task VersionItemContents_AreFetchedByBothMethods_OrNotFound()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1", "v2");
            List<VersionItem> items = (await Find(vc)).Branches[0].VersionItems.ToList();

            // Both content methods return the contents in the order of the items given.
            Assert.Equal("v1|v2", Texts((await _vcs.GetVersionItemContentAsyn(items)).Value));
            Assert.Equal("v1|v2", Texts((await _vcs.GetVersionItemContentAsync(items)).Value));

            // One unknown GuidKey makes the whole request report a single ItemNotFound message.
            items[1].GuidKey = Guid.NewGuid();
            Assert.Equal(MessageID.ItemNotFound, (await _vcs.GetVersionItemContentAsyn(items)).Messages.Single().ID);
            Assert.Equal(MessageID.ItemNotFound, (await _vcs.GetVersionItemContentAsync(items)).Messages.Single().ID);
        }

        [Fact]
        public async Task Versions_AreAddedRestoredAndTagged()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1");
            VersionItem v1 = (await Find(vc)).Branches[0].VersionItems[0];
            // The added item has no version number and is given the next one on its branch, 2.
            VersionItem added = new VersionItem { Branch = v1.Branch, CreateComment = "second" };
            added.Contents.Add(new VersionItemContent { Data = Encoding.UTF8.GetBytes("v2") });

            VersionItem v2 = (await _vcs.AddVersionItemAsync(added)).Value;
            Assert.Equal(2, v2.VersionNumber);

            // Restoring version 1 adds version 3 with version 1's content and CreateType Restore.
            // Its comment is built from the identifier "Bottle@/Main/1", the host and "operator@"
            // plus the host. The container is left without a lock afterwards.
            IGenericResponse<VersionItem> restored = await _vcs.RestoreVersionItemAsync(v1);
            Assert.Empty(restored.Messages);
            Assert.Equal(3, restored.Value.VersionNumber);
            Assert.Equal(VersionItemCreateType.Restore, restored.Value.CreateType);
            string host = CPVNetwork.GetHostname();
            Assert.Equal(string.Format(CultureInfo.CurrentCulture, Resources.Str_Info_RestoreVersionItem_Comment, "Bottle@/Main/1", host, "operator@" + host), restored.Value.CreateComment);
            Assert.Equal("v1", Texts(await Contents(restored.Value)));
            Assert.Null((await Find(vc)).Lock);

            await _vcs.ApplyTagAsync(new Tag { TagType = new TagType { Name = "Release" }, VersionItem = v1 }, VcsTagApplyType.Apply);
            // Applying Release to version 2 moves the tag: afterwards only version 2 carries any
            // tag in the container.
            VersionItem tagged = (await _vcs.ApplyTagAsync(new Tag { TagType = new TagType { Name = "Release" }, VersionItem = v2 }, VcsTagApplyType.Apply)).Value;
            Assert.Equal("Release", tagged.Tags.Single().TagType.Name);
            Assert.Equal(new[] { 2 }, (await Find(vc)).Branches[0].VersionItems.Where(i => i.Tags.Count > 0).Select(i => i.VersionNumber));
        }

        private async Task<IList<VersionItem>> Contents(VersionItem vi)
        {
            return (await _vcs.GetVersionItemContentAsync(new List<VersionItem> { vi })).Value;
        }

        [Fact]
        public async Task VersionMethods_CheckTheirArguments()
        {
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.CopyVersionItemAsync(null, new VersionContainer()));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.CopyVersionItemAsync(new VersionItem(), null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.GetVersionItemsAsync(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.GetVersionItemContentAsyn(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.AddVersionItemAsync(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.RestoreVersionItemAsync(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => _vcs.ApplyTagAsync(null, VcsTagApplyType.Apply));
        }

        [Fact]
        public async Task RecipeState_TellsAccessLatestAndLock_AndChecksOutAndIn()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1");
            Recipe recipe = RecipeOf(vc.Branches[0].VersionItems[0]);

            // A freshly saved single version is accessible, latest and not checked out. The call
            // also stores the found VersionItem in recipe.Tag.
            UpdateRecipeInformation info = (await _vcs.GetVersionItemInformationAsync(recipe)).Value;
            Assert.True(info.IsAccessable && info.IsLatest && !info.IsCheckOutByThisHost);
            Assert.Equal(recipe.CrtVersionGuid, ((VersionItem)recipe.Tag).GuidKey);
            Assert.Equal(recipe.CrtVersionGuid, (await _vcs.GetVersionItemAsync(recipe)).Value.GuidKey);

            Assert.True((await _vcs.CheckOutVersionContainerAsync(recipe, null)).Value);
            Assert.True((await _vcs.GetVersionItemInformationAsync(recipe)).Value.IsCheckOutByThisHost);
            // This host holds the lock already, so another location's lock is not asked for.
            Assert.True((await _vcs.CheckOutVersionContainerAsync(recipe, new Lock { CreateLocation = "OTHER-HOST" })).Value);
            Assert.True((await _vcs.CheckInVersionContainerAsync(vc)).Value);
            Assert.Null((await Find(vc)).Lock);

            // Built with the host's log, address and session only, without the CPVBusinessLogic.
            RecipeVersionControlBusinessLogic alone = new RecipeVersionControlBusinessLogic(_vcs.SessionClientManager.LogManager, _vcs.SessionClientManager.InitContext, _vcs.UserSessionContext);
            IGenericResponse<UpdateRecipeInformation> aloneInfo = await alone.GetVersionItemInformationAsync(recipe);
            Assert.Empty(aloneInfo.Messages);
            Assert.True(aloneInfo.Value.IsAccessable && aloneInfo.Value.IsLatest);

            // Adding version 2 leaves the recipe pointing at an older version, so it is neither
            // latest nor accessible. A single Ok message at FUNCTIONAL_INFO level carries the
            // CrtRefreshRecipe text.
            await _vcs.AddVersionItemAsync(new VersionItem { Branch = (await Find(vc)).Branches[0] });
            IGenericResponse<UpdateRecipeInformation> older = await _vcs.GetVersionItemInformationAsync(recipe);
            Assert.False(older.Value.IsAccessable || older.Value.IsLatest);
            IMessage hint = older.Messages.Single();
            Assert.Equal((MessageID.Ok, MessageLevel.FUNCTIONAL_INFO, Resources.CrtRefreshRecipe), (hint.ID, hint.Level, hint.Text));
        }

        [Fact]
        public async Task CheckOut_WhereTheConnectionDropsAfterTheLookup_IsFalseWithAServiceError()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1");
            // At Trace level the "Exiting <GetVersionItemAsync>" line is written, and the
            // ServerStopper disposes the server when it sees it. The check-out's later step then
            // fails, giving false and a ServiceError. Dispose restores the writer and threshold.
            LogManager.Threshold = Level.Trace;
            LogManager.Writer = new ServerStopper(_fixture.Server, "Exiting <GetVersionItemAsync>");

            IGenericResponse<bool> checkOut = await _vcs.CheckOutVersionContainerAsync(RecipeOf(vc.Branches[0].VersionItems[0]), null);

            Assert.False(checkOut.Value);
            Assert.Equal(MessageID.ServiceError, checkOut.Messages.Single().ID);
        }

        /// <summary>
        ///     A host log that stops the server once a line with the text is written, as if the
        ///     connection dropped right after that step.
        /// </summary>
        private sealed class ServerStopper : StringWriter
        {
            private readonly CpvServer _server;
            private readonly string _text;

            public ServerStopper(CpvServer server, string text)
            {
                _server = server;
                _text = text;
            }

            /// <summary>
            /// Only WriteLine(string) is overridden, and it does not call the base, so matched and
            /// unmatched lines alike are not stored.
            /// </summary>
            public override void WriteLine(string value)
            {
                if (value.Contains(_text))
                {
                    _server.Dispose();
                }
            }
        }

        [Fact]
        public async Task RecipeState_OfAnUnknownContainerOrVersion_IsNotFound()
        {
            VersionContainer vc = await SavedRecipe("", "Bottle", "v1");
            // The two cases are an unknown container and a known container with an unknown
            // version. Both give ItemNotFound with IsAccessable false, while GetVersionItemAsync
            // reports a ServiceError and the check-out fails.
            foreach (Recipe recipe in new[] { new Recipe { CrtContainerGuid = Guid.NewGuid() }, new Recipe { CrtContainerGuid = vc.GuidKey, CrtVersionGuid = Guid.NewGuid() } })
            {
                IGenericResponse<UpdateRecipeInformation> info = await _vcs.GetVersionItemInformationAsync(recipe);
                Assert.Equal(MessageID.ItemNotFound, info.Messages.Single().ID);
                Assert.False(info.Value.IsAccessable);
                Assert.Equal(MessageID.ServiceError, (await _vcs.GetVersionItemAsync(recipe)).Messages.Single().ID);
                Assert.False((await _vcs.CheckOutVersionContainerAsync(recipe, null)).Value);
            }
            Recipe unknownVersion = new Recipe { CrtContainerGuid = vc.GuidKey, CrtVersionGuid = Guid.NewGuid() };
            // For an unknown version, the message text is CrtVersionItemDoNotExist filled with the
            // version's guid and the container's name, "Bottle".
            Assert.Equal(string.Format(Resources.CrtVersionItemDoNotExist, unknownVersion.CrtVersionGuid, "Bottle"), (await _vcs.GetVersionItemAsync(unknownVersion)).Messages.Single().Text);
        }
    }
}

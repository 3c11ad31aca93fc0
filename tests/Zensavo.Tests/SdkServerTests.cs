/*
 * Integration tests that call the SDK helpers against a running server, one test per group of
 * calls. Each test takes its configuration from the Plugin property, which signs the host session
 * in before handing it out. Tests find the "Harbour Lane" project and its "Option B" variant by
 * name, so the server must already hold those records. Records the tests create get a random
 * suffix so repeated runs do not collide. Several tests upload to the same site boundary of
 * "Option B", so they share and change server state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvnoLio;
using EvnoLio.Geometry;
using Xunit;

namespace Zensavo.Tests
{
    // The SDK's calls (groups S1-S9), made with the plug-in's own configuration against the
    // server replacement, as the panel and the components make them.
    public class SdkServerTests
    {
        /// <summary>
        /// Each read calls HostSession.SignIn first, so every test starts signed in whatever ran
        /// before it.
        /// </summary>
        static IPluginConfiguration Plugin
        {
            get { HostSession.SignIn(); return RhinoHelper.PluginConfig; }
        }

        /// <summary>
        /// Blocks on the task with Result; First throws if no project is named exactly "Harbour
        /// Lane".
        /// </summary>
        static string ProjectId => SyncHelper.FetchProjects(null, Plugin).Result.First(p => p.Name == "Harbour Lane").Id;

        /// <summary>
        /// First throws InvalidOperationException when the project has no variant with this exact
        /// name.
        /// </summary>
        static async Task<string> VariantId(string name) => (await SyncHelper.FetchVariants(ProjectId, Plugin)).First(v => v.Name == name).Id;

        /// <summary>
        /// The order matters. The first poll must return no code, because no login has happened
        /// yet. Fetching the URL with a plain HttpClient stands in for the user's browser. The code
        /// that LogInWithSSOCode needs is only expected from the second poll, after that visit.
        /// </summary>
        static async Task SignInThroughTheSdk(IPluginConfiguration plugin)
        {
            var url = AuthHelper.InitiateSSOLogin(plugin);
            Assert.True(string.IsNullOrEmpty(await SyncHelper.PollSSO(plugin)));
            // EnsureSuccessStatusCode throws on a non-success status, so a failed visit fails here
            // rather than later at login.
            using (var browser = new HttpClient()) (await browser.GetAsync(url)).EnsureSuccessStatusCode();
            await AuthHelper.LogInWithSSOCode(await SyncHelper.PollSSO(plugin), plugin);
        }

        [Fact]
        public async Task SessionSignsInThroughTheBrowserAndSignsOut()
        {
            var plugin = Plugin;
            Assert.False(await SyncHelper.CheckPluginVersion(plugin));
            try
            {
                await SignInThroughTheSdk(plugin);
                Assert.Equal("demo@platform.example", (await AuthHelper.GetAuthenticatedUserAsync(plugin)).Email);
                AuthHelper.SignoutUser(plugin);
                Assert.False(AuthHelper.UserLoggedIn);
                Assert.Null(await AuthHelper.GetAuthenticatedUserAsync(plugin));
            }
            finally
            {
                // Signs in again only when the test left the session signed out. This also covers
                // an assertion failing after sign-out, so later tests still run authenticated.
                if (!AuthHelper.UserLoggedIn) await SignInThroughTheSdk(plugin);
            }
        }

        [Fact]
        public async Task AccountListsTheUsersOrganisations()
        {
            var user = await SyncHelper.GetUser(Plugin);
            Assert.Equal("demo@platform.example", user.Email);
            var organizations = await SyncHelper.GetOrganizations(Plugin, user);
            var zensavo = organizations.Single(o => o.Name == "Zensavo");
            // The lowercase "zensavo" here and the capitalised "Zensavo" used elsewhere must both
            // resolve to the same organisation id.
            Assert.Equal(zensavo.Id, await SyncHelper.GetOrganizationId("zensavo", Plugin));
            Assert.Contains(user.Memberships, m => m.OrganizationId == zensavo.Id);
        }

        [Fact]
        public async Task ProjectsAndVariantsComeFromTheServerAndNewVariantsAreKept()
        {
            var organizationId = await SyncHelper.GetOrganizationId("Zensavo", Plugin);
            var listed = (await SyncHelper.FetchProjects(organizationId, Plugin)).Single(p => p.Name == "Harbour Lane");
            // The project list leaves Programs null; only the single-project fetch below fills
            // Programs and SpaceTypes.
            Assert.Null(listed.Programs);
            var project = await SyncHelper.FetchProject(listed.Id, Plugin);
            Assert.NotEmpty(project.Programs);
            Assert.NotEmpty(project.SpaceTypes);
            // The first six hex characters of a new GUID make the name unique for each run.
            var name = "Option " + Guid.NewGuid().ToString("N").Substring(0, 6);
            var created = await SyncHelper.CreateVariant(project.Id, name, Plugin);
            Assert.Equal(name, (await SyncHelper.FetchVariant(created.Id, Plugin)).Name);
            Assert.Contains(await SyncHelper.FetchVariants(project.Id, Plugin), v => v.Id == created.Id);
        }

        [Fact]
        public async Task VariantDataIsListedInTheManifestAndDownloaded()
        {
            var variantId = await VariantId("Option B");
            var manifest = await SyncHelper.FetchManifestData(variantId, Plugin);
            // Only the requested path may come back, so the key list must equal that one path.
            var inputs = await SyncHelper.FetchInputVariantData(manifest, new[] { "inputs/site_boundary" }, Plugin);
            Assert.Equal(new[] { "inputs/site_boundary" }, inputs.Keys);
            var buildings = await SyncHelper.FetchVariantDataFromUrl(manifest.First(i => i.Path == "outputs/buildings").Url, Plugin);
            // Assert.IsType needs the value to be exactly List<Building> and returns it typed for
            // the emptiness check.
            Assert.NotEmpty(Assert.IsType<List<Building>>(buildings.Value));
            var widths = await SyncHelper.DownloadDefaultWallWidths(await SyncHelper.FetchVariant(variantId, Plugin), manifest, Plugin);
            Assert.NotEmpty(widths);
            Assert.NotEmpty(await SyncHelper.FetchPlanTemplatesFromVariant(variantId, Plugin));
        }

        /// <summary>
        /// The four points run (0,0), (30000,0), (30000,20000) and back to (0,0), closing a
        /// triangle.
        /// </summary>
        static Polygon Boundary => new Polygon(new Polyline { points = new[] { new[] { 0.0, 0, 0 }, new[] { 30000.0, 0, 0 }, new[] { 30000.0, 20000, 0 }, new[] { 0.0, 0, 0 } } });

        [Fact]
        public async Task AnUploadedActionIsProcessedAndChangesTheStoredData()
        {
            var variantId = await VariantId("Option B");
            var actionId = await SyncHelper.UploadVariantData(variantId, "inputs/site_boundary",
                new VariantData { Type = "site_boundary", Value = Boundary }, Plugin);
            Assert.Equal("ready", await SyncHelper.WaitForAction(actionId, Plugin));
            // The cache is cleared before re-reading so that the check sees the data stored after
            // the action.
            VariantDataCache.ClearCache();
            var manifest = await SyncHelper.FetchManifestData(variantId, Plugin);
            var stored = await SyncHelper.FetchVariantDataFromUrl(manifest.First(i => i.Path == "inputs/site_boundary").Url, Plugin);
            // Reads the x of the second point of the first polyline, which is 30000 in Boundary.
            Assert.Equal(30000, ((Polygon)stored.Value).Polylines[0].points[1][0]);
        }

        [Fact]
        public async Task RealtimeNoticesKeepComingAfterACallbackFails()
        {
            var variantId = await VariantId("Option B");
            // Starts at zero, so each WaitAsync below succeeds only after a matching Release from
            // the callback.
            var notices = new SemaphoreSlim(0);
            var socket = new WebSocketHelper();
            // The third callback ignores other variants, then releases and throws. The second loop
            // pass can only succeed if notices still arrive after the first callback has thrown.
            await socket.SetupCallBacks((type, id) => { }, (id, own) => { }, (id, paths) =>
            {
                if (id != variantId) return;
                notices.Release();
                throw new InvalidOperationException("the receiver failed");
            }, Plugin);
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    await SyncHelper.UploadVariantData(variantId, "inputs/site_boundary", new VariantData { Type = "site_boundary", Value = Boundary }, Plugin);
                    // WaitAsync returns false after 15 seconds without a notice, which fails with
                    // the numbered message.
                    Assert.True(await notices.WaitAsync(15000), "notice " + (i + 1) + " did not arrive");
                }
            }
            finally { await socket.CloseWebSocket(); }
        }

        [Fact]
        public async Task PlanTemplatesAreUploadedListedAndFetched()
        {
            var name = "Template " + Guid.NewGuid().ToString("N").Substring(0, 6);
            await SyncHelper.UploadPlanTemplateUser(new PlanTemplate { Name = name, Windows = new List<Window>() }, Plugin);
            var ids = await SyncHelper.FetchPlanTemplateList("", new List<string>(), Plugin);
            // Fetches every listed template at once, one request per id, and waits for all of
            // them.
            var templates = await Task.WhenAll(ids.Select(i => SyncHelper.FetchPlanTemplate(i.Id, Plugin)));
            Assert.Contains(templates, t => t.Name == name);
        }

        [Fact]
        public async Task PlanObjectsAreCreatedUpdatedAndListed()
        {
            var created = await SyncHelper.CreateFurnitureObject("Chair " + Guid.NewGuid().ToString("N").Substring(0, 6), Plugin);
            // The rename is made only in memory; the upload must persist it for the fetched name
            // to match.
            created.Name += " renamed";
            await SyncHelper.UploadFurnitureObject(created, Plugin);
            Assert.Equal(created.Name, (await SyncHelper.FetchPlanObject(created.Id, Plugin)).Name);
            Assert.Contains(await SyncHelper.FetchPlanObjects(null, Plugin), o => o.Id == created.Id);
        }

        [Fact]
        public async Task GeneratePlanJobRunsToResultsBuiltFromTheBounds()
        {
            // An 8000 by 6000 rectangle closed by repeating (0,0). The entrance lies on its x = 0
            // edge.
            var bounds = new Polygon(new Polyline { points = new[] { new[] { 0.0, 0, 0 }, new[] { 0.0, 6000, 0 }, new[] { 8000.0, 6000, 0 }, new[] { 8000.0, 0, 0 }, new[] { 0.0, 0, 0 } } });
            var job = await SyncHelper.StartGeneratePlan(new GeneratePlan
            {
                Params = new GeneratePlanParams { Bounds = bounds, AdjacentSegments = new[] { AdjacentSegment.Entrance(new[] { 0.0, 0, 0 }, new[] { 0.0, 6000, 0 }) }, MinSegmentLength = 500, Visibility = "public" }
            }, Plugin);
            // Polls at most 20 times with no delay. A job still not terminal after that fails the
            // Status check.
            for (int i = 0; i < 20 && !job.IsTerminal; i++) job = await SyncHelper.GetGeneratePlanJob(job.Id, Plugin);
            Assert.Equal("succeeded", job.Status);
            var results = await SyncHelper.GetGeneratePlanResults(job.Id, Plugin);
            var result = await SyncHelper.GetGeneratePlanResult(job.Id, results[0].Id, Plugin);
            // 8000 × 6000 = 48,000,000 square units, which is 48 m² if coordinates are
            // millimetres.
            Assert.Equal("Generated plan 48 m2", result.PlanTemplate.Name);
            // Digs the points out of the template's data at bounds → polylines[0] → points.
            // Assert.Equal then compares them element by element with the input.
            Assert.Equal(bounds.Polylines[0].points, result.PlanTemplate.Data["bounds"]["polylines"][0]["points"].ToObject<double[][]>());
        }
    }
}

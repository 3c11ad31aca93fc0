/*
 * Checks that local edits sync back to the server, that actions from the web app reach the
 * document, and that the viewport overlay draws the variant's stats. Edits are made by writing a
 * small .3dm with Make3dm from PanelToolsTests and importing it onto Zensavo layers. Results are
 * read back as the server's stored inputs and outputs through GrasshopperTests.ServerValue.
 * Coordinates carry random offsets so that each run's values differ from those earlier runs left
 * on the server. Web app edits are uploaded as actions under another client instance id. Tests
 * that switch panel settings on switch them off again in finally and reload Option B.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using EvnoLio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI.EtoHost;
using Xunit;
using static Zensavo.Tests.PanelToolsTests;

namespace Zensavo.Tests
{
    // Jobs R6 (sync edits back), R7 (realtime refresh) and R16 (viewport overlay), and the sync rules they rest on.
    public class PanelSyncTests
    {
        /// <summary>
        /// Shared by all tests here; its offsets make each run's coordinates unlikely to equal
        /// values a previous run stored on the server.
        /// </summary>
        static readonly Random random = new Random();
        static RhinoDoc Doc => HostSession.Host.Doc;

        /// <summary>A closed box mesh, in mm.</summary>
        static Mesh Box(double x, double y, double width, double depth, double height)
        {
            var mesh = new Mesh();
            // Eight vertices: the bottom ring at z = 0 is indices 0-3 and the top ring at height
            // is 4-7. For example, Box(0, 0, 12000, 10000, 9000) spans x 0..12000, y 0..10000 and
            // z 0..9000.
            foreach (var z in new[] { 0, height })
            {
                mesh.Vertices.Add(x, y, z); mesh.Vertices.Add(x + width, y, z);
                mesh.Vertices.Add(x + width, y + depth, z); mesh.Vertices.Add(x, y + depth, z);
            }
            // The bottom face is wound 0,3,2,1, reversed from the top's 4,5,6,7, so both caps and
            // the four sides face outward and the mesh is closed.
            foreach (var f in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
                mesh.Faces.AddFace(f.Item1, f.Item2, f.Item3, f.Item4);
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        /// <summary>
        /// A GUID suffix gives every import its own file name, so repeated imports in one run never
        /// reuse a file. The returned string is the host's output for the Import step.
        /// </summary>
        static string Import(string name, params (string Layer, Action<File3dmObjectTable, ObjectAttributes> Add)[] content) =>
            HostSession.Run("Import " + Make3dm(name + "-" + Guid.NewGuid().ToString("N"), content));

        /// <summary>
        /// The mass spans x to x + 12000, which is the greatest x that ServerHasMassTo looks for
        /// afterwards.
        /// </summary>
        static string ImportMass(double x, double height) =>
            Import("mass", ("Zensavo::building mass", (o, a) => o.AddMesh(Box(x, 0, 12000, 10000, height), a)));

        /// <summary>
        /// True when any mesh in the server's building mass input has exactly maxX as the greatest
        /// x among its vertices; the comparison is exact, not within a tolerance.
        /// </summary>
        static bool ServerHasMassTo(double maxX) =>
            ((List<EvnoLio.Geometry.GeometryBase>)GrasshopperTests.ServerValue("inputs/building_mass"))
                .OfType<EvnoLio.Geometry.Mesh>().Any(m => m.vertices.Max(v => v[0]) == maxX);

        /// <summary>
        /// For each polygon of the server's site boundary, the greatest x of its first polyline;
        /// for a square made by Rectangle(s, s) that is s.
        /// </summary>
        static double[] SiteBoundaryWidths() =>
            ((EvnoLio.Geometry.MultiPolygon)GrasshopperTests.ServerValue("inputs/site_boundary")).Polygons.Select(p => p.Polylines[0].points.Max(pt => pt[0])).ToArray();

        /// <summary>
        /// Starts from the Project tab and waits for the synced label, so control returns only
        /// after a sync that succeeded.
        /// </summary>
        static void Sync() => HostSession.Run("click Project", "click Sync", "wait All synced with Zensavo!");

        /// <summary>An action sent the way the web app sends it: the same user, another client instance.</summary>
        static void SendFromWebApp(string type, object payload)
        {
            // Uses the signed-in user's token but the client instance id "web-app", in both the
            // header and the query, so the panel treats the action as coming from another client.
            // It first asks for an upload URL for the loaded variant's actions, then PUTs the JSON
            // {type, payload} to it; a failed upload fails the test. A variant must be loaded,
            // since its Id is read.
            var plugin = RhinoHelper.PluginConfig;
            var token = AuthHelper.GetAuthenticatedUserAsync(plugin).Result.AccessToken;
            using (var http = new HttpClient())
            {
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
                http.DefaultRequestHeaders.Add("x-amz-meta-client-instance-id", "web-app");
                var url = $"https://{plugin.GetSetting("ApiBaseUrl")}/v1/variants/{ZensavoPanelState.Current.Variant.Id}/action_upload_url?clientInstanceId=web-app";
                var upload = (string)JObject.Parse(http.GetStringAsync(url).Result)["actionUploadUrl"];
                var body = new StringContent(JsonConvert.SerializeObject(new { type, payload }), Encoding.UTF8, "application/json");
                http.PutAsync(upload, body).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Nested as multipolygon, then polygon, then polyline, with the points of a closed
        /// size-by-size square written as [x, y, z] arrays.
        /// </summary>
        static object SiteBoundary(double size) => new
        {
            siteBoundary = new { type = "multipolygon", polygons = new[] { new { type = "polygon", polylines = new[] { new {
                type = "polyline", points = Rectangle(size, size).Select(p => new[] { p.X, p.Y, p.Z }).ToArray() } } } } }
        };

        [Fact]
        public void SyncUploadsTheEditedPathOnlyAndReturnsToSynced()
        {
            HostSession.LoadVariant("Option B");
            // x runs from 100100 to 199900 in steps of 100, so the mass ends at most at 211900 mm,
            // well inside 1 km of the origin and clear of the far-away warning.
            var x = 100000 + random.Next(1, 1000) * 100;
            ImportMass(x, 9000);
            Assert.Contains("Label \"There are changes to sync\"", HostSession.Screen);

            // The site boundary was not edited here: the web app's newer one is kept and drawn.
            var remote = 70000 + random.Next(1, 100) * 100;
            SendFromWebApp("updateSiteBoundary", SiteBoundary(remote));
            Sync();
            Assert.True(ServerHasMassTo(x + 12000));
            // Only the mass was edited locally, so the sync keeps the server's newer boundary
            // unchanged and draws it on the site boundary layer.
            Assert.Equal(new double[] { remote }, SiteBoundaryWidths());
            Assert.Contains(Doc.Objects.FindByLayer(Doc.Layers.First(l => !l.IsDeleted && l.FullPath == "Zensavo::site boundary")),
                o => o.Geometry.GetBoundingBox(true).Max.X == remote);
            Assert.Contains("Label \"All synced with Zensavo!\"", HostSession.Screen);
        }

        [Fact]
        public void GeometryChecksWarnOrBlockBeforeAnythingIsSent()
        {
            HostSession.LoadVariant("Option B");
            // x is at least 1200100 mm, beyond 1 km (1000000 mm), so the mass always raises the
            // far-away warning.
            var x = 1200000 + random.Next(1, 1000) * 100;

            // A mass more than 1 km from the origin warns: Cancel sends nothing and keeps the changes.
            ImportMass(x, 9000);
            HostSession.Run("click Sync", "wait You have geometry that is really far away from origin", "click Cancel");
            Assert.Contains("Label \"There are changes to sync\"", HostSession.Run("click Project", "show"));
            Assert.False(ServerHasMassTo(x + 12000));
            // Closing its window sends nothing either.
            HostSession.Run("click Sync", "wait You have geometry that is really far away from origin", "close");
            Assert.Contains("Label \"There are changes to sync\"", HostSession.Run("click Project", "show"));
            Assert.False(ServerHasMassTo(x + 12000));
            // Reloading drops the refused mass, so each of the following checks meets a single
            // problem.
            HostSession.LoadVariant("Option B");

            // Text on the mass layer blocks the sync and offers to select it.
            Import("text", ("Zensavo::building mass", (o, a) => o.AddText("note", Plane.WorldXY, 500, "Arial", false, false, a)));
            HostSession.Run("click Sync", "wait You have Text in some of your Zensavo layers", "click Select Text");
            // Select Text selects exactly the one imported text object, and the edit remains
            // pending.
            Assert.Single(Doc.Objects.GetSelectedObjects(false, false));
            Assert.Contains("Label \"There are changes to sync\"", HostSession.Run("click Project", "show"));
            Doc.Objects.UnselectAll();
            HostSession.LoadVariant("Option B");

            // A mass split into stacked stories asks whether to go on: closing the window sends nothing.
            var split = 100000 + random.Next(1, 1000) * 100;
            Import("split", Enumerable.Range(0, 3).Select(i => ("Zensavo::building mass", (Action<File3dmObjectTable, ObjectAttributes>)((o, a) =>
                o.AddBrep(new Box(new BoundingBox(split, 0, i * 3000, split + 12000, 10000, (i + 1) * 3000)).ToBrep(), a)))).ToArray());
            HostSession.Run("click Sync", "wait It looks like your building mass is split", "close");
            Assert.Contains("Label \"There are changes to sync\"", HostSession.Run("click Project", "show"));
            Assert.False(ServerHasMassTo(split + 12000));
            HostSession.LoadVariant("Option B");
        }

        [Fact]
        public void ConflictingEditsAreSettledByTheChosenSide()
        {
            HostSession.LoadVariant("Option B");
            // The local boundary encloses the web app's, so it is not taken as a hole of it when both are on the layer.
            var (local, remote) = (90000 + random.Next(1, 100) * 100, 60000 + random.Next(1, 100) * 100);
            (string, Action<File3dmObjectTable, ObjectAttributes>) boundary = ("Zensavo::site boundary", (o, a) => o.AddPolyline(Rectangle(local, local), a));

            // Web App: the local edit is dropped and the document shows the web app's boundary.
            SendFromWebApp("updateSiteBoundary", SiteBoundary(remote));
            // The web app's action has arrived before the local boundary is imported, so both
            // sides hold a change to the same path.
            HostSession.Run("wait There are changes to sync");
            // The local width (90100 to 99900) is always larger than the remote one (60100 to
            // 69900), so the two squares never coincide.
            Import("boundary", boundary);
            // Choosing Web App asks for confirmation; Yes discards the local boundary.
            HostSession.Run("click Sync", "wait Rhino and Web App have conflicting geometry.", "click Web App", "answer Yes", "wait All synced with Zensavo!");
            Assert.Equal(new double[] { remote }, SiteBoundaryWidths());
            Assert.DoesNotContain(Doc.Objects.FindByLayer(Doc.Layers.First(l => !l.IsDeleted && l.FullPath == "Zensavo::site boundary")),
                o => o.Geometry.GetBoundingBox(true).Max.X == local);

            // Rhino, not confirmed: nothing changes; confirmed: the local boundary is sent.
            SendFromWebApp("updateSiteBoundary", SiteBoundary(remote + 100));
            // The width is remote + 100, so this round's web app boundary differs from the first
            // one and counts as a new change.
            HostSession.Run("wait There are changes to sync");
            Import("boundary", boundary);
            HostSession.Run("click Sync", "wait Rhino and Web App", "click Rhino", "answer No", "wait There are changes to sync");
            Assert.Equal(new double[] { remote + 100 }, SiteBoundaryWidths());
            // Closing the conflict window leaves the server value unchanged and keeps the edit
            // pending.
            HostSession.Run("click Sync", "wait Rhino and Web App", "close", "wait There are changes to sync");
            Assert.Equal(new double[] { remote + 100 }, SiteBoundaryWidths());
            HostSession.Run("click Sync", "wait Rhino and Web App", "click Rhino", "answer Yes", "wait All synced with Zensavo!");
            Assert.Contains(local, SiteBoundaryWidths());
        }

        [Fact]
        public void DrawnStoryWallsAndWindowsAreUploadedAndRemovedWhenTheirSettingsAreOn()
        {
            HostSession.LoadVariant("Option B");
            try
            {
                // The story walls and windows upload layers are used only while these settings are
                // on; finally switches them off again.
                HostSession.Run("click Advanced", "check Work with story walls = on", "check Work with windows = on");
                Import("walls",
                    ("Zensavo::story walls upload::Option House-1", (o, a) => o.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(6000, 0, 0), new Point3d(6000, 4000, 0) }, a)),
                    ("Zensavo::windows upload::Option House-1", (o, a) => o.AddLine(new Point3d(1000, 0, 0), new Point3d(3400, 0, 0), a)),
                    // A story the variant does not have: its drawings are not sent and stay.
                    ("Zensavo::story walls upload::Option House-9", (o, a) => o.AddPolyline(new[] { new Point3d(0, 0, 0), new Point3d(6000, 0, 0) }, a)),
                    ("Zensavo::windows upload::Option House-9", (o, a) => o.AddLine(new Point3d(1000, 0, 0), new Point3d(3400, 0, 0), a)));
                Sync();
                // Drawings on a story the variant has are sent and then removed from their upload
                // layers.
                Assert.Equal(0, Count("Zensavo::story walls upload::Option House-1"));
                Assert.Equal(0, Count("Zensavo::windows upload::Option House-1"));
                Assert.Equal(1, Count("Zensavo::story walls upload::Option House-9"));
                Assert.Equal(1, Count("Zensavo::windows upload::Option House-9"));
                var templates = (List<PlanTemplate>)GrasshopperTests.ServerValue("inputs/plan_templates");
                // The drawn window appears in the plan templates as a single window with scale 2.
                Assert.Contains(templates, t => t.Windows.Count == 1 && t.Windows[0].Scale == 2);
            }
            finally
            {
                HostSession.Run("click Advanced", "check Work with story walls = off", "check Work with windows = off");
            }
        }

        [Fact]
        public void ActionsFromTheWebAppRefreshTheOutputsOnlyWithAutoReceive()
        {
            HostSession.LoadVariant("Option B");
            // Single requires the variant to hold exactly one building, whose id the rename
            // actions use.
            var building = ((List<Building>)GrasshopperTests.ServerValue("outputs/buildings")).Single();
            var renamed = "Web House " + random.Next(1000, 9999);
            // The wall segment layer is named after the building plus "-0", so a rename shows as a
            // new layer path.
            Func<string, bool> segmentsOf = name => Doc.Layers.Any(l => !l.IsDeleted && l.FullPath == "Zensavo::building interior block::wall segments::" + name + "-0");
            try
            {
                // With auto receive off, the action only marks changes to sync, and no layer for
                // the new name appears.
                SendFromWebApp("updateBuildingName", new { buildingId = building.Id, name = renamed + " (off)" });
                HostSession.Run("wait There are changes to sync");
                Assert.False(segmentsOf(renamed + " (off)"));

                HostSession.Run("click Advanced", "check Auto receive changes from web app = on");
                // A message box raised by switching auto receive on is answered No, if there is
                // one, before waiting for the synced state.
                if (HostEto.PendingMessageBox != null) HostSession.Run("answer No");
                HostSession.Run("wait All synced with Zensavo!");
                SendFromWebApp("updateBuildingName", new { buildingId = building.Id, name = renamed });
                Assert.True(HostEto.WaitUntil(() => segmentsOf(renamed), RhinoHost.Host.Timeout));
            }
            finally
            {
                // The original name is sent back and waited for, so later tests find the building
                // as it was; the wait's result is not checked.
                SendFromWebApp("updateBuildingName", new { buildingId = building.Id, name = building.Name });
                HostEto.WaitUntil(() => segmentsOf(building.Name), RhinoHost.Host.Timeout);
                HostSession.Run("click Advanced", "check Auto receive changes from web app = off");
                HostSession.LoadVariant("Option B");
            }
        }

        [Fact]
        public void EditsAreTrackedAfterARefreshFromTheWebAppWhileTheZensavoLayerWasRenamed()
        {
            HostSession.LoadVariant("Option B");
            var root = LayerHelper.FindZensavoLayer(Doc);
            var state = ZensavoPanelState.Current;
            try
            {
                HostSession.Run("click Advanced", "check Auto receive changes from web app = on");
                if (HostEto.PendingMessageBox != null) HostSession.Run("answer No");
                HostSession.Run("wait All synced with Zensavo!");
                // The root is renamed before the web app action arrives. The refresh is seen
                // through the OutputVariantData reference changing.
                HostEto.Run(() => root.Name = "Zensavo renamed");
                var outputs = state.OutputVariantData;
                var building = ((List<Building>)GrasshopperTests.ServerValue("outputs/buildings")).Single();
                SendFromWebApp("updateBuildingName", new { buildingId = building.Id, name = building.Name });
                Assert.True(HostEto.WaitUntil(() => state.OutputVariantData != outputs, RhinoHost.Host.Timeout));
                HostSession.Run("show");
                // Once the name is restored, deleting a mass must still be tracked as a change to
                // sync.
                HostEto.Run(() => root.Name = "Zensavo");

                var mass = Doc.Objects.FindByLayer(Doc.Layers.First(l => !l.IsDeleted && l.FullPath == "Zensavo::building mass"))[0];
                HostEto.Run(() => Doc.Objects.Delete(mass, true, true));
                Assert.Contains("There are changes to sync", HostSession.Run("click Project", "show"));
            }
            finally
            {
                // Repeated in finally so the root keeps its name even when an assertion above
                // fails.
                HostEto.Run(() => root.Name = "Zensavo");
                HostSession.Run("click Advanced", "check Auto receive changes from web app = off");
                HostSession.LoadVariant("Option B");
            }
        }

        [Fact]
        public void ARefreshFromTheWebAppKeepsOneCopyOfEachStorysWallSegments()
        {
            HostSession.LoadVariant("Option B");
            // Maps each object on any wall segment layer to the full path of its layer.
            Func<Dictionary<Guid, string>> segments = () => Doc.Layers.Where(l => !l.IsDeleted && l.FullPath.StartsWith("Zensavo::building interior block::wall segments::"))
                .SelectMany(l => Doc.Objects.FindByLayer(l).Select(o => (o.Id, l.FullPath))).ToDictionary(p => p.Id, p => p.FullPath);
            try
            {
                HostSession.Run("click Advanced", "check Work with story walls = on", "click Force Reload");
                HostSession.FinishLoad();
                // The sorted layer paths after a clean load are the reference, one entry per
                // object.
                var loaded = segments().Values.OrderBy(p => p).ToList();
                Assert.NotEmpty(loaded);
                HostSession.Run("click Advanced", "check Auto receive changes from web app = on");
                if (HostEto.PendingMessageBox != null) HostSession.Run("answer No");
                HostSession.Run("wait All synced with Zensavo!");

                var before = segments();
                var building = ((List<Building>)GrasshopperTests.ServerValue("outputs/buildings")).Single();
                SendFromWebApp("updateBuildingName", new { buildingId = building.Id, name = building.Name });
                // Waits until the set of object ids differs, which shows the segments were
                // redrawn.
                Assert.True(HostEto.WaitUntil(() => !segments().Keys.SequenceEqual(before.Keys), RhinoHost.Host.Timeout));
                HostSession.Run("show");
                // The redrawn segments must give the same sorted paths as the clean load, so no
                // story keeps a second copy.
                Assert.Equal(loaded, segments().Values.OrderBy(p => p).ToList());
            }
            finally
            {
                HostSession.Run("click Advanced", "check Work with story walls = off", "check Auto receive changes from web app = off");
                HostSession.LoadVariant("Option B");
            }
        }

        [Fact]
        public void OverlayDrawsTheVariantsStatsWhileTheDataLayerIsVisible()
        {
            HostSession.LoadVariant("Option B");
            var stats = (VariantStats)GrasshopperTests.ServerValue("outputs/variant_stats");
            var drawn = HostSession.Run("redraw");
            // The overlay text is compared with the server's stats, formatted through the same
            // NiceNumber helper the overlay is expected to use.
            Assert.Contains($"GFA: {RhinoHelper.NiceNumber(stats.TotalGfa)}", drawn);
            Assert.Contains($"Building count: {stats.BuildingCount}", drawn);

            var data = Doc.Layers.First(l => !l.IsDeleted && l.FullPath == "Zensavo::building interior block::data");
            try
            {
                // Hiding the data layer removes the overlay text; finally makes the layer visible
                // again so later redraws show it.
                HostEto.Run(() => data.IsVisible = false);
                Assert.DoesNotContain("GFA:", HostSession.Run("redraw"));
            }
            finally
            {
                HostEto.Run(() => data.IsVisible = true);
            }
            Assert.Contains("GFA:", HostSession.Run("redraw"));
        }
    }
}

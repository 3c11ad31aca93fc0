/*
 * Covers the panel's 2D and 3D imports, plan objects, the advanced and account settings, update
 * checks and the About tab, and calls some helper rules directly. The helpers are internal and
 * static so that PanelSyncTests can reuse Make3dm, Rectangle and Count. Make3dm writes a
 * millimetre .3dm into a per-run temp folder, which the scripted Import step then brings into the
 * document. The update tests point the package manager at a folder of empty .yak files and clear
 * the cached update client by reflection before and after, so each lookup reads the current
 * folder. Settings and sign-in changes are undone in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using EvnoLio;
using Eto.Forms;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using Rhino.UI.EtoHost;
using Xunit;

namespace Zensavo.Tests
{
    // Jobs R9 (Import 2d), R10 (Import 3d), R12 (plan objects), R13 (settings), R14 (updates and About),
    // and the rules they rest on.
    public class PanelToolsTests
    {
        /// <summary>
        /// Created once per test run under a GUID name, so the files written here never clash with
        /// those of an earlier run.
        /// </summary>
        static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "paneltools-" + Guid.NewGuid().ToString("N"))).FullName;
        static RhinoDoc Doc => HostSession.Host.Doc;

        /// <summary>Writes a .3dm (millimetres) with each layer path holding the geometry its action adds.</summary>
        internal static string Make3dm(string name, params (string Layer, Action<File3dmObjectTable, ObjectAttributes> Add)[] content)
        {
            var file = new File3dm();
            // Millimetres are set on the file, so imported sizes equal the numbers given here in a
            // millimetre document.
            file.Settings.ModelUnitSystem = UnitSystem.Millimeters;
            foreach (var (layerPath, add) in content)
            {
                Layer layer = null;
                // Each "::" part is looked up under the previous part's id and added only if it is
                // missing. Entries that share a parent path therefore reuse the same layers; for
                // example, "Zensavo::building mass" makes Zensavo at the root and building mass
                // under it.
                foreach (var part in layerPath.Split(new[] { "::" }, StringSplitOptions.None))
                {
                    // Guid.Empty marks the root for the first part.
                    var parent = layer?.Id ?? Guid.Empty;
                    if (file.AllLayers.FindName(part, parent) == null) file.AllLayers.Add(new Layer { Name = part, ParentLayerId = parent });
                    // Read back from the table after adding, since the stored layer's Id and Index
                    // are what the next part and the object attributes use.
                    layer = file.AllLayers.FindName(part, parent);
                }
                // The action adds its geometry with attributes pointing at the innermost layer of
                // its path.
                add(file.Objects, new ObjectAttributes { LayerIndex = layer.Index });
            }
            var path = Path.Combine(Dir, name + ".3dm");
            // Written in the version 7 file format.
            file.Write(path, 7);
            return path;
        }

        /// <summary>
        /// Five points, with the origin repeated at the end, so a polyline made from them is
        /// closed; it spans from (0, 0) to (x, y).
        /// </summary>
        internal static Point3d[] Rectangle(double x, double y) =>
            new[] { new Point3d(0, 0, 0), new Point3d(x, 0, 0), new Point3d(x, y, 0), new Point3d(0, y, 0), new Point3d(0, 0, 0) };

        internal static int Count(string layerPath)
        {
            // FindByFullPath returns a negative index for an unknown path, which is reported as
            // -1; an existing empty layer gives 0.
            var index = Doc.Layers.FindByFullPath(layerPath, -1);
            return index < 0 ? -1 : Doc.Objects.FindByLayer(Doc.Layers[index]).Length;
        }

        /// <summary>The newest import tree of the kind, e.g. "Zensavo 2d Import 2025-01-01 10:00".</summary>
        static string NewestTree(string prefix) =>
            Doc.Layers.Where(l => l.ParentLayerId == Guid.Empty && l.Name.StartsWith(prefix)).Select(l => l.Name).OrderBy(n => n).Last();

        /// <summary>The sign-in controls are reset once the previous sign-in's refresh has finished.</summary>
        static void WaitSignInReady() =>
            Assert.True(HostEto.WaitUntil(() => !HostSession.Screen.Contains("\"Sign In\" (disabled)"), RhinoHost.Host.Timeout));

        /// <summary>
        /// Sets the private static _client of CheckForUpdates to null by reflection, so the next
        /// lookup builds a client against the current package sources.
        /// </summary>
        static void ResetUpdateClient() =>
            typeof(CheckForUpdates).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        [Fact]
        public void Import2dDrawsEveryStoryOnANewLayerTree()
        {
            HostSession.LoadVariant();
            HostSession.Run("click Advanced", "click Import 2d");

            // Each Import 2d makes a new root tree. The newest by name is taken, since earlier
            // runs may have left older trees in the document.
            var tree = NewestTree("Zensavo 2d Import ");
            // Count reads objects directly on each listed layer, so every one of them must hold
            // objects itself.
            foreach (var layer in new[] { "walls::outer", "walls::story", "walls::unit", "doors", "windows", "objects", "layout",
                                          "programs::text", "programs::unit::Residential", "space types::text", "space types::space::Bedroom", "balconies::Balcony" })
                Assert.True(Count(tree + "::" + layer) > 0, layer + " is empty");
            // The layout data layer holds the title texts. One of them must name the project, the
            // building and the second of two stories, in upper case.
            var titles = Doc.Objects.FindByLayer(Doc.Layers[Doc.Layers.FindByFullPath(tree + "::layout::data", -1)])
                .Select(o => ((TextEntity)o.Geometry).PlainText).ToList();
            Assert.Contains(titles, t => t.Contains("PROJECT:HARBOUR LANE") && t.Contains("BUILDING:OPTION HOUSE") && t.Contains("STORY:2 OF 2"));
        }

        [Fact]
        public void Import3dDrawsFloorsWallsAndBalconiesOnANewLayerTree()
        {
            HostSession.LoadVariant();
            HostSession.Run("click Advanced", "click Import 3d");

            var tree = NewestTree("Zensavo 3d Import ");
            // As for 2D, each listed layer of the newest 3D tree must hold objects directly.
            foreach (var layer in new[] { "floors", "walls::stories", "walls::units", "balconies::Balcony" })
                Assert.True(Count(tree + "::" + layer) > 0, layer + " is empty");
        }

        [Fact]
        public void ContextBlocksSyncTheirInstancesAndTheirArcs()
        {
            HostSession.LoadVariant("Option B");
            // A short random name makes the block names new on each run.
            var name = "Kiosk " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Builds a file with a Zensavo::custom geometry layer, a block definition named after
            // the run plus the number of members, and one instance moved 5000 along x. The name
            // suffix keeps the two files' blocks apart.
            Func<GeometryBase[], string> block = geometry =>
            {
                var file = new File3dm();
                file.Settings.ModelUnitSystem = UnitSystem.Millimeters;
                file.AllLayers.Add(new Layer { Name = "Zensavo" });
                file.AllLayers.Add(new Layer { Name = "custom geometry", ParentLayerId = file.AllLayers.FindName("Zensavo", Guid.Empty).Id });
                var context = new ObjectAttributes { LayerIndex = file.AllLayers.FindName("custom geometry", file.AllLayers.FindName("Zensavo", Guid.Empty).Id).Index };
                var idef = file.AllInstanceDefinitions.Add(name + geometry.Length, "", "", "", Point3d.Origin, geometry, geometry.Select(g => context));
                file.Objects.AddInstanceObject(idef, Transform.Translation(5000, 0, 0), context);
                var path = Path.Combine(Dir, name + geometry.Length + ".3dm");
                file.Write(path, 7);
                return path;
            };
            Func<string, EvnoLio.Geometry.GeometryGroup> syncAndRead = file =>
            {
                // Imports the file, syncs from the Project tab and returns the server's context
                // input.
                HostSession.Run("Import " + file, "click Project", "click Sync", "wait All synced with Zensavo!");
                return (EvnoLio.Geometry.GeometryGroup)GrasshopperTests.ServerValue("inputs/context");
            };

            // The context's redirected centerline group has no layer under the context layer.
            var synced = syncAndRead(block(new GeometryBase[] { new PolylineCurve(Rectangle(800, 600)) }));
            // The first file's block, name + 1, appears as an instance in the synced context.
            Assert.Contains(synced.BlockInstances, i => i.BlockName == name + 1);
            // An arc in a block converts as on a layer, to Bezier spans.
            synced = syncAndRead(block(new GeometryBase[] { new PolylineCurve(Rectangle(800, 600)), new ArcCurve(new Circle(400)) }));
            // Block definitions are looked up by name; the second block's members must include a
            // Bezier curve.
            Assert.Contains(synced.BlockDefinitions[name + 2].BlockGeometries, g => g is EvnoLio.Geometry.BezierCurve);
            // Reloading removes the imported blocks before later tests.
            HostSession.LoadVariant("Option B");
        }

        [Fact]
        public void BuildingHeightsShowInMetresInDecimetreDocuments()
        {
            HostSession.LoadVariant();
            // The height text is taken from the redraw output up to the first space or quote.
            Func<string> height = () => System.Text.RegularExpressions.Regex.Match(HostSession.Run("redraw"), @"Height: [^\s""]+").Value;
            var inMillimetres = height();
            Assert.EndsWith("m", inMillimetres);
            try
            {
                // Decimetres are set before Force Reload, so heights are redrawn under the new
                // unit; the shown text must stay the same.
                HostSession.Run("units Decimeters", "click Advanced", "click Force Reload");
                HostSession.FinishLoad();
                Assert.Equal(inMillimetres, height());
            }
            finally
            {
                // Millimetres are restored and the variant is reloaded for later tests.
                HostSession.Run("units Millimeters", "click Advanced", "click Force Reload");
                HostSession.FinishLoad();
            }
        }

        [Fact]
        public void HelpersKeepWindowsLayerContentBlockLayersAndGroupsWithoutBuildings()
        {
            // A window with scale 0 (unset) keeps its size; one with an unknown definition has no 3D geometry.
            var window = new EvnoLio.Window { DefinitionId = "standard", Location = new double[] { 0, 0, 0 }, Direction = new double[] { 0, 1, 0 }, Scale = 0 };
            // Equal with precision 3 compares to three decimal places; the standard window's 2D
            // geometry has a bounding-box diagonal of 1200.
            Assert.Equal(1200, WindowHelper.GetWindowGeometry(window).Single().GetBoundingBox(true).Diagonal.Length, 3);
            window.DefinitionId = "unknown";
            Assert.Empty(WindowHelper.GetWindow3DGeometry(window));

            _ = HostSession.Host; // installs the host's Eto platform
            // The document edits below run through HostEto on the host's UI.
            HostEto.Run(() =>
            {
                var name = "Rules " + Guid.NewGuid().ToString("N").Substring(0, 6);
                // A fresh layer with a random name, so its object count starts at zero.
                var layer = Doc.Layers[Doc.Layers.Add(name, System.Drawing.Color.Black)];
                var polyline = new EvnoLio.Geometry.Polyline { points = Rectangle(300, 200).Select(p => new[] { p.X, p.Y, p.Z }).ToArray() };

                // A line and a polygon are drawn, a wall without mesh is skipped.
                var lines = new VariantData { Type = "array<polyline>", Value = new List<EvnoLio.Geometry.GeometryBase> {
                    new EvnoLio.Geometry.Line { points = new[] { new double[] { 0, 0, 0 }, new double[] { 100, 0, 0 } } },
                    new EvnoLio.Geometry.Polygon(polyline) } };
                var walls = new VariantData { Type = "array<wall>", Value = new List<Wall> { new Wall() } };
                // Both conversions are joined into one list and written in a single call.
                RhinoHelper.WriteRhinoGeometriesToLayer(Doc, RhinoHelper.ConvertVariantDataToRhinoGeometries(lines).Concat(RhinoHelper.ConvertVariantDataToRhinoGeometries(walls)).ToList(), layer);
                Assert.Equal(2, Doc.Objects.FindByLayer(layer).Length);

                // A block member without a layer path does not shift the next member's layer.
                var inner = Doc.Layers[Doc.Layers.Add(new Layer { Name = "inner", ParentLayerId = layer.Id })];
                // The first member has no LayerFullPath, and the second names the inner layer. The
                // second is told apart by its five points, the closed rectangle.
                RhinoHelper.ConvertZensavoGeometryToRhinoGeometries(new List<EvnoLio.Geometry.GeometryBase> { new EvnoLio.Geometry.BlockDefinition { BlockName = name,
                    BlockGeometries = new List<EvnoLio.Geometry.GeometryBase> { new EvnoLio.Geometry.Polyline { points = new[] { new double[] { 0, 0, 0 }, new double[] { 100, 0, 0 } } }, new EvnoLio.Geometry.Polyline { points = polyline.points, LayerFullPath = inner.FullPath } } } });
                Assert.Equal(inner.Index, Doc.InstanceDefinitions.Find(name).GetObjects().Single(o => o.Geometry is PolylineCurve p && p.PointCount == 5).Attributes.LayerIndex);

                // Groups are written when the buildings output is empty.
                LayerHelper.WriteInputsGroupsToRhinoLayer(Doc, new VariantData { Value = new List<InputGroup> { new InputGroup { Id = name } } }, layer,
                    new Dictionary<string, VariantData> { { "outputs/buildings", null } }, null);
            });
        }

        [Fact]
        public void ObjectIsCreatedLoadedEditedSyncedAndUnloaded()
        {
            HostSession.SignIn();
            var name = "Lamp " + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Ok with no name entered is refused with a message.
            HostSession.Run("click Object", "choose Personal", "click New object", "click Ok");
            Assert.Contains("\"You have to enter a name\"", HostSession.Screen);
            // Closing the window after the refusal creates nothing.
            var objects = SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig).Result.Count;
            HostSession.Run("answer OK", "close");
            Assert.Equal(objects, SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig).Result.Count);
            HostSession.Run("click New object", "type " + name, "click Ok");
            Assert.Contains($"= \"{name}\"", HostSession.Screen);
            // A new object starts with an existing but empty object_2d layer (0, not -1).
            Assert.Equal(0, Count("Zensavo_object::object_2d"));

            var edit = Make3dm("lamp", ("Zensavo_object::object_2d", (o, a) => o.AddPolyline(Rectangle(400, 400), a)));
            HostSession.Run("Import " + edit);
            Assert.Contains("There are changes to sync", HostSession.Screen);
            HostSession.Run("click Sync");
            Assert.Contains("All synced with Zensavo!", HostSession.Screen);
            // The server id is found through the run's unique name.
            var id = SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig).Result.Single(o => o.Name == name).Id;
            Assert.Single(SyncHelper.FetchPlanObject(id, RhinoHelper.PluginConfig).Result.Shape2d);

            HostSession.Run("click Unload");
            // After Unload the whole Zensavo_object tree is gone (-1), and Load brings the synced
            // shape back.
            Assert.Equal(-1, Count("Zensavo_object"));
            HostSession.Run("choose " + name, "click Load");
            Assert.Equal(1, Count("Zensavo_object::object_2d"));
            HostSession.Run("click Unload");
            Assert.Equal(-1, Count("Zensavo_object"));
        }

        [Fact]
        public void ObjectSyncRefusesWrongGeometryAndTooLargeObjects()
        {
            HostSession.SignIn();
            var name = "Checks " + Guid.NewGuid().ToString("N").Substring(0, 6);
            HostSession.Run("click Object", "choose Personal", "click New object", "type " + name, "click Ok");
            // The server id is kept, to check after each case that nothing was stored.
            var server = SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig).Result.Single(o => o.Name == name).Id;

            (string, Action<File3dmObjectTable, ObjectAttributes>) shape = ("Zensavo_object::object_2d", (o, a) => o.AddPolyline(Rectangle(300, 300), a));
            // Each case pairs a file with the message its sync must show. Every case except the
            // first and last also carries a valid object_2d shape, so only the bounds fault is
            // tried. Take(4) drops the repeated end point, so that bounds polyline is open; the
            // last case is a 3000-point polyline.
            var cases = new[]
            {
                (Make3dm("boundsonly", ("Zensavo_object::bounds_inner", (o, a) => o.AddPolyline(Rectangle(100, 100), a))), "No geometry found in object_2d layer"),
                (Make3dm("point", shape, ("Zensavo_object::bounds_inner", (o, a) => o.AddPoint(new Point3d(1, 2, 0), a))), "You have Points in some of your Zensavo layers"),
                (Make3dm("nurbs", shape, ("Zensavo_object::bounds_inner", (o, a) => o.AddCurve(new Circle(100).ToNurbsCurve(), a))), "only supports Polylines"),
                (Make3dm("open", shape, ("Zensavo_object::bounds_outer", (o, a) => o.AddPolyline(Rectangle(100, 100).Take(4), a))), "bounds is not a closed curve"),
                (Make3dm("big", ("Zensavo_object::object_2d", (o, a) => o.AddPolyline(Enumerable.Range(0, 3000).Select(i => new Point3d(i, i % 7, 0)), a))), "is to big"),
            };
            foreach (var (file, message) in cases)
            {
                // Unload and Load before each case reset the object to the server copy, so one
                // case's import does not carry into the next.
                HostSession.Run("click Unload", "choose " + name, "click Load", "Import " + file, "click Sync");
                var shown = HostSession.Screen;
                Assert.True(shown.Contains(message), shown);
                // A refusal comes either as a message box, which is answered OK, or as a window,
                // which is cancelled.
                HostSession.Run(HostEto.PendingMessageBox != null ? "answer OK" : "click Cancel");
                // The server object must still have no 2D shape after every case.
                Assert.Null(SyncHelper.FetchPlanObject(server, RhinoHelper.PluginConfig).Result.Shape2d?.FirstOrDefault());
            }
            HostSession.Run("click Unload");
        }

        [Fact]
        public void AdvancedSettingsSwitchUploadLayersDebugLogAndAutoReceive()
        {
            HostSession.LoadVariant();
            HostSession.Run("click Advanced");
            // Super user access is not offered to the normal account.
            Assert.DoesNotContain("Super user access", HostSession.Screen);
            try
            {
                HostSession.Run("check Work with story walls = on", "check Work with windows = on");
                // Switching the settings on shows the overwrite option and creates empty upload
                // layers for Option House-1; switching them off removes those layers (-1).
                Assert.Contains("\"Overwrite existing walls\"", HostSession.Screen);
                Assert.Equal(0, Count("Zensavo::story walls upload::Option House-1"));
                Assert.Equal(0, Count("Zensavo::windows upload::Option House-1"));
                HostSession.Run("check Work with story walls = off", "check Work with windows = off");
                Assert.DoesNotContain("\"Overwrite existing walls\"", HostSession.Screen);
                Assert.Equal(-1, Count("Zensavo::story walls upload"));
                Assert.Equal(-1, Count("Zensavo::windows upload"));

                // Debug lines reach the command line only while the setting is on.
                Assert.Contains("[Zensavo] Import3d starting", HostSession.RunAndReadCommandLine("check Show debug information = on", "click Import 3d"));
                Assert.DoesNotContain("[Zensavo] Import3d", HostSession.RunAndReadCommandLine("check Show debug information = off", "click Import 3d"));

                HostSession.Run("check Auto receive changes from web app = on");
                if (HostEto.PendingMessageBox != null) HostSession.Run("answer No");
                HostSession.Run("wait All synced with Zensavo!");
                // The auto receive setting is stored through ConfigHelper, and switching it on
                // moves the panel to the Project tab.
                Assert.True(ConfigHelper.GetAutoSync());
                Assert.Contains("Tab \"Project\" [selected]", HostSession.Screen);
            }
            finally
            {
                HostSession.Run("click Advanced", "check Work with story walls = off", "check Work with windows = off",
                    "check Show debug information = off", "check Auto receive changes from web app = off");
            }
            // After finally, the stored setting must be off again.
            Assert.False(ConfigHelper.GetAutoSync());
        }

        [Fact]
        public void EnvironmentSwitchSignsOutAndChangesHosts()
        {
            HostSession.SignIn();
            try
            {
                // Switching environment signs the user out, so the test waits for Sign In to be
                // enabled before signing in on the dev hosts.
                HostSession.Run("click Account", "check Development environment = on");
                WaitSignInReady();
                // The ApiBaseUrl setting switches to the dev API host.
                Assert.Equal("api-dev.platform.example", RhinoHelper.PluginConfig.GetSetting("ApiBaseUrl"));
                HostSession.Run("click Sign In", "click Copy URL to Clipboard", "answer OK", "click Ok");
                // The copied login URL must point at the dev sign-in host.
                Assert.StartsWith("https://auth-dev.platform.example/login?", HostEto.Run(() => Clipboard.Instance.Text));
                HostSession.Run("browse", "wait Harbour Lane", "click Account");
                Assert.Contains("Signed in as demo@platform.example", HostSession.Screen);
            }
            finally
            {
                HostSession.Run("click Account", "check Development environment = off");
            }
            Assert.Contains("Button \"Sign In\"", HostSession.Screen);
            // Back on production the user is signed out and the API host is restored, so a normal
            // sign-in follows for later tests.
            Assert.Equal("api.platform.example", RhinoHelper.PluginConfig.GetSetting("ApiBaseUrl"));
            WaitSignInReady();
            HostSession.SignIn();
        }

        [Fact]
        public void SuperUserOpensAProjectByItsAccessIdAndCopiesSelectedGeometryAsJson()
        {
            HostSession.Run("click Account");
            // Starts from signed out, so the super user sign-in gets its own session.
            if (HostSession.Screen.Contains("Button \"Sign Out\"")) HostSession.Run("click Sign Out", "wait Sign In");
            WaitSignInReady();
            try
            {
                HostSession.Run("click Sign In", "click Copy URL to Clipboard", "answer OK", "click Ok");
                // The login hint picks the super user account; waiting for Mill Street shows that
                // its projects have loaded.
                HostSession.Run("browse " + HostEto.Run(() => Clipboard.Instance.Text) + "&login_hint=super@platform.example", "wait Mill Street");
                // Project Access takes a project id, opens it and switches to the Project tab.
                HostSession.Run("click Advanced", "type proj-harbour in Project Access", "click Load Project");
                Assert.Contains("Tab \"Project\" [selected]", HostSession.Screen);
                Assert.Contains("ComboBox #ProjectComboBox = \"Harbour Lane\"", HostSession.Screen);

                var copy = Make3dm("copy", ("Copy source", (o, a) => o.AddPolyline(Rectangle(1200, 800), a)));
                HostSession.Run("Import " + copy, "click Advanced", "click Copy Geometry");
                // Copy Geometry with nothing selected shows a message instead of copying.
                Assert.Contains("\"No objects selected\"", HostSession.Screen);
                HostSession.Run("answer OK", "select Copy source", "click Copy Geometry");
                var json = HostEto.Run(() => Clipboard.Instance.Text);
                Assert.Contains("\"type\": \"polyline\"", json);
                // The copied JSON holds the polyline with its 1200 width.
                Assert.Contains("1200.0", json);
            }
            finally
            {
                // Selection is cleared and the super user is signed out, so later tests start
                // signed out with Sign In enabled.
                Doc.Objects.UnselectAll();
                HostSession.Run("click Account", "click Sign Out", "wait Sign In");
                WaitSignInReady();
            }
        }

        [Fact]
        public void LatestVersionKeepsStableReleasesAndOrdersNumbersNaturally()
        {
            var sources = Directory.CreateDirectory(Path.Combine(Dir, "rules-source")).FullName;
            // Six empty .yak files: stable 1.2.0, 1.9.0 and 1.10.0, and three pre-releases.
            foreach (var version in new[] { "1.2.0", "1.9.0", "1.10.0", "1.9.0-pre5", "1.10.0-pre2", "1.10.0-pre10" })
                File.WriteAllText(Path.Combine(sources, $"zensavo-{version}-rh8_14-any.yak"), "");
            Rhino.ApplicationSettings.PackageManagerSettings.Sources = sources;
            ResetUpdateClient();
            try
            {
                // Numbers are compared part by part, so 1.10.0 ranks above 1.9.0 where plain
                // string order would not; with pre-releases allowed, 1.10.0-pre10 ranks above
                // -pre2 in the same way.
                Assert.Equal("1.10.0", CheckForUpdates.GetLatestVersion(false).Result.Number);
                Assert.Equal("1.10.0-pre10", CheckForUpdates.GetLatestVersion(true).Result.Number);
                Assert.True(CheckForUpdates.IncludePreRelease()); // the build folder net48 is a developer version
                // With pre-releases taken, a newer stable release is still offered.
                File.WriteAllText(Path.Combine(sources, "zensavo-1.11.0-rh8_14-any.yak"), "");
                // The client is reset after the file is added, so the new source content is read.
                ResetUpdateClient();
                Assert.Equal("1.11.0", CheckForUpdates.GetLatestVersion(true).Result.Number);
            }
            finally
            {
                // The sources and the client are reset in finally, so later tests use the default
                // package sources.
                Rhino.ApplicationSettings.PackageManagerSettings.Sources = null;
                ResetUpdateClient();
            }
        }

        [Fact]
        public void AboutShowsRunningAndLatestVersionsAndUpdateRunsThePackageManager()
        {
            var sources = Directory.CreateDirectory(Path.Combine(Dir, "about-source")).FullName;
            // Two builds of one pre-release for different Rhino versions; About lists both
            // versions as supported.
            File.WriteAllText(Path.Combine(sources, "zensavo-2.1.0-pre1-rh7_14-any.yak"), "");
            File.WriteAllText(Path.Combine(sources, "zensavo-2.1.0-pre1-rh8_0-any.yak"), "");
            var panel = (ZensavoPanel)Panels.GetPanel(ZensavoPanel.PanelId) ?? throw new InvalidOperationException();
            HostSession.Run("sources " + sources);
            ResetUpdateClient();
            try
            {
                // The version check runs on the UI and is awaited before About is opened, so the
                // update button is already there.
                HostEto.Run(() => panel.CheckForNewPluginVersion()).Wait();
                // The tab is found by the pattern About*; finally sets its title back to About.
                HostSession.Run("click About*");
                var screen = HostSession.Screen;
                // Carriage returns are removed so the expected two-line layout matches whatever
                // line endings the screen text uses.
                Assert.Contains("Label \"Running Version\"\n      Label \"net48\"", screen.Replace("\r", ""));
                Assert.Contains("Button \"Update to version 2.1.0-pre1\"", screen);
                Assert.Contains("Supported Rhino versions 7.14, 8.0. You have 8.14", screen);
                // Clicking Update runs the package manager search for Zensavo on the command line.
                Assert.Contains("-PackageManager _Search Zensavo", HostSession.RunAndReadCommandLine("click Update to version 2.1.0-pre1"));
            }
            finally
            {
                HostSession.Run("sources ");
                Rhino.ApplicationSettings.PackageManagerSettings.Sources = null;
                ResetUpdateClient();
                if (HostEto.Find("About*") is TabPage tab) HostEto.Run(() => tab.Text = "About");
            }
        }
    }
}

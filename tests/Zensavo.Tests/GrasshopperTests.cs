/*
 * Drives the Grasshopper components through HostSession's scripted host: each test loads a variant
 * or signs in, places, wires, sets and solves components with text lines, then checks the printed
 * trees and the data the server holds afterwards. ServerValue reads a variant document back the
 * way the components fetch it. RunAndListActions reads the server's list of recorded action types
 * before and after a run, so only the types added by that run are compared. All tests share the
 * host session, the current panel state and one Random, whose offsets give each run sizes, widths
 * and names that differ from values stored by earlier runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using EvnoLio;
using Grasshopper.Kernel.Data;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Zensavo.GrasshopperComponents;
using Zensavo.GrasshopperPlugin;
using Xunit;

namespace Zensavo.Tests
{
    // Jobs G0–G16: the Grasshopper components placed, wired and solved in the host (examples/RhinoHost).
    public class GrasshopperTests
    {
        /// <summary>
        /// Shared by every test. The offsets it yields make a check on the server's data fail if
        /// the upload did not replace what an earlier run left there.
        /// </summary>
        static readonly Random random = new Random();
        /// <summary>
        /// Closed 10000 by 8000 rectangle in the host's point syntax, with the first point repeated
        /// at the end. It is reused as bounds, as a site boundary and as a 2d object shape.
        /// </summary>
        const string Rectangle = "(0,0,0) (10000,0,0) (10000,8000,0) (0,8000,0) (0,0,0)";

        /// <summary>The loaded variant's data as the server holds it now, fetched the way the components fetch it.</summary>
        internal static object ServerValue(string path)
        {
            // A new package holding only the current variant is built on each call. The collection
            // EnsureVariantData returns is asserted empty, so a fetch that reports problems fails
            // here, before the dictionary lookup on the next line.
            var package = new ZensavoDataPackage { Variant = ZensavoPanelState.Current.Variant };
            Assert.Empty(package.EnsureVariantData(new[] { path }, RhinoHelper.PluginConfig));
            return package.VariantData[path].Value;
        }

        /// <summary>Runs the lines; returns what they printed and the types of the actions the server took for the loaded variant meanwhile.</summary>
        static (string Output, List<string> Actions) RunAndListActions(params string[] lines)
        {
            // Asks the server's test endpoint for the type of every action recorded for the loaded
            // variant, returned as a JSON array of strings. The host name comes from the plugin's
            // ApiBaseUrl setting, and the call blocks on Result.
            Func<List<string>> actions = () =>
            {
                var url = $"https://{RhinoHelper.PluginConfig.GetSetting("ApiBaseUrl")}/test/actions?variantId={ZensavoPanelState.Current.Variant.Id}";
                using (var http = new System.Net.Http.HttpClient()) return JArray.Parse(http.GetStringAsync(url).Result).Select(t => (string)t).ToList();
            };
            // Skipping the earlier count assumes the list only grows at its end. For example, 7
            // types before and 9 after leaves the last 2, which are the ones this run caused.
            var before = actions().Count;
            var output = HostSession.Run(lines);
            return (output, actions().Skip(before).ToList());
        }

        [Fact]
        public void ReceiversTurnTheLoadedVariantIntoGeometry()
        {
            // Uses the default variant. The extents asserted below, such as a 12000 by 8000 by
            // 6000 mass and two 3000 stories, are that variant's stored data.
            HostSession.LoadVariant();
            var lines = new List<string> { "place Zensavo as z" };
            // Each receiver gets the same four lines: place it under its short id, wire it from
            // the Zensavo component's data output, solve it, and print it.
            foreach (var (name, id) in new[] { ("Building", "b"), ("Story", "s"), ("Slabs", "sl"), ("Site Boundary", "sb"), ("Objects Position", "op"), ("Windows Position", "wp") })
                lines.AddRange(new[] { $"place {name} as {id}", $"wire z.Zensavo Data -> {id}.Zensavo Data", "solve " + id, "print " + id });
            var output = HostSession.Run(lines.ToArray());

            // Carriage returns are stripped wherever the expected text spans lines, so the check
            // holds under either line ending.
            Assert.Contains("Building Mass:\n    {0} (1): Mesh [0,0,0 to 12000,8000,6000]", output.Replace("\r", ""));
            Assert.Contains("Story Height:\n    {0;1} (2): 3000 | 3000", output.Replace("\r", ""));
            // The story id has the form variantId_1-n, the same form the Id line further down
            // builds by hand.
            Assert.Contains("{0;1;1} (1): var-a_1-1", output);
            Assert.Contains("{0;1;0} (5): Polyline 2 points [250,250,0 to 11750,250,0]", output);
            Assert.Contains("{0;1;1} (1): Brep [250,250,2500 to 11750,7750,3000]", output);
            Assert.Contains("Site Boundary:\n    {0;0} (1): Polyline closed", output.Replace("\r", ""));
            Assert.Contains("{0;1;0;1} (1): pot-sofa", output);
            // Window planes stand in the facade (normal along the window direction) at the window centre.
            Assert.Contains("{0} (4): O(3125,0,1650) Z(0,-1,0)", output);
            Assert.DoesNotContain("Error:", output);
        }

        [Fact]
        public void UploadersSendTheirInputsAndTheServerHoldsThem()
        {
            HostSession.LoadVariant("Option B");
            // Next's upper bound is exclusive, so size falls in 20001–20998 and width in 301–398.
            var size = 20000 + random.Next(1, 999);
            var width = 300 + random.Next(1, 99);
            // Everything is placed and wired with Send off. The loop below then sends one uploader
            // at a time, so each uploader's actions can be told apart.
            var output = HostSession.Run(
                "place Zensavo as z",
                "place Curve as boundary", $"set boundary.Curve = (0,0,0) ({size},0,0) ({size},15000,0) (0,15000,0) (0,0,0)",
                "place Site Boundary Upload as sbu", "wire z.ZD -> sbu.ZD", "wire boundary.Curve -> sbu.Site Boundary",
                "place Outer Wall Width Upload as ow", "wire z.ZD -> ow.ZD", $"set ow.Wall Width = {width}",
                "place Story as s", "wire z.ZD -> s.ZD",
                "place Story Wall Upload as sw", "wire z.ZD -> sw.ZD", "wire s.Id -> sw.Id", "wire s.Walls -> sw.Walls", "wire s.Wall Width -> sw.Walls Width",
                "set sw.Remove Walls = true",
                "place Building Mass Upload as bmu", "wire z.ZD -> bmu.ZD");
            // The box is built by hand: eight corners from z 0 to 3000, then six quad faces given
            // by corner index. Its largest x equals size, so the copy read back from the server
            // can be matched to this upload.
            var box = new Mesh();
            foreach (var (x, y, zz) in new[] { (0, 0, 0), (size, 0, 0), (size, 9000, 0), (0, 9000, 0), (0, 0, 3000), (size, 0, 3000), (size, 9000, 3000), (0, 9000, 3000) })
                box.Vertices.Add(x, y, zz);
            foreach (var f in new[] { (0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7) })
                box.Faces.AddFace(f.Item1, f.Item2, f.Item3, f.Item4);
            // The mesh is placed as volatile data on the first input at branch {0}, rather than
            // through a set line.
            HostSession.Host.Canvas.Components["bmu"].Params.Input[0].AddVolatileData(new GH_Path(0), 0, box);
            var storyWallActions = new List<string>();
            foreach (var id in new[] { "sbu", "ow", "sw", "bmu" })
            {
                // Send is switched off again after the print, so later solves of the same
                // component upload nothing.
                var run = RunAndListActions($"set {id}.Send = true", "solve " + id, "print " + id, $"set {id}.Send = false");
                output += run.Output;
                if (id == "sw") storyWallActions = run.Actions;
            }

            Assert.DoesNotContain("Error", output);
            // Each check reads the document back from the server, so it shows the upload was
            // stored and not only that the component ran.
            var site = (EvnoLio.Geometry.MultiPolygon)ServerValue("inputs/site_boundary");
            Assert.Equal(size, site.Polygons.Single().Polylines[0].points.Max(p => p[0]));
            Assert.Equal((double)width, (double)ServerValue(ZensavoComponent.outerWallWidthsPath));
            var mass = (List<EvnoLio.Geometry.GeometryBase>)ServerValue("inputs/building_mass");
            Assert.Equal(size, ((EvnoLio.Geometry.Mesh)mass.Single()).vertices.Max(v => v[0]));
            // Per story: its plans removed, then its walls added.
            var storyCount = ((List<Story>)ServerValue("outputs/stories")).Count;
            // The expected list is the pair repeated once per story and flattened. With 3 stories
            // it reads remove, add, remove, add, remove, add.
            Assert.Equal(Enumerable.Repeat(new[] { "removeStoryPlans", "addStoryWalls" }, storyCount).SelectMany(pair => pair), storyWallActions);
        }

        [Fact]
        public void OuterWallWidthGroupsStoriesByWidth()
        {
            HostSession.LoadVariant("Option B");
            // The stories are read once, before any upload, and reused by every check below.
            var stories = (List<Story>)ServerValue("outputs/stories");
            HostSession.Run("place Zensavo as z", "place Story as s", "wire z.ZD -> s.ZD",
                "place Outer Wall Width Upload as ow", "wire z.ZD -> ow.ZD", "wire s.Id -> ow.Story Id", "set ow.Send = true");
            // w1 falls in 201–248 and w2 in 251–298, so the two widths never coincide.
            var (w1, w2) = (200 + random.Next(1, 49), 250 + random.Next(1, 49));

            // One width on one branch: every story gets it, in one action.
            var one = RunAndListActions($"set ow.Wall Width = {w1}", "solve ow", "print ow");
            // Story Id is wired, but the width sits on a single branch, so one action covers every
            // story.
            Assert.Single(one.Actions);
            var containers = (StoryContainers)ServerValue("inputs/story_containers");
            Assert.All(stories, story => Assert.Equal(w1, StoryContainers.OuterWallWidthFor(containers, story, 0)));

            // A width per story branch: one action per width.
            var lines = stories.Select((story, i) => $"set ow.Wall Width {story.Id.GetPathFromId(new[] { 0 })} = {(i == 0 ? w1 : w2)}").ToList();
            // Empties the single-branch width set above, leaving only the per-story branches.
            lines.Insert(0, "set ow.Wall Width =");
            var two = RunAndListActions(lines.Concat(new[] { "solve ow", "print ow" }).ToArray());
            Assert.Equal(2, two.Actions.Count);
            containers = (StoryContainers)ServerValue("inputs/story_containers");
            Assert.Equal(new double[] { w1, w2 }, stories.Select(story => StoryContainers.OuterWallWidthFor(containers, story, 0)));

            // A non-positive width sends nothing and says why.
            var bad = RunAndListActions("set ow.Wall Width = -5", "solve ow", "print ow", "set ow.Send = false");
            Assert.Empty(bad.Actions);
            Assert.Contains("Error: Wall width must be a positive number (got -5mm)", bad.Output);
        }

        [Fact]
        public void UploadersMatchInputBranchesAndReportMismatches()
        {
            HostSession.LoadVariant("Option B");
            var (output, actions) = RunAndListActions(
                "place Zensavo as z",
                // Internalised curves without a wire are refused rather than sent.
                "place Site Boundary Upload as sbu", "wire z.ZD -> sbu.ZD", "set sbu.Site Boundary = " + Rectangle,
                "set sbu.Send = true", "solve sbu", "print sbu", "set sbu.Send = false",
                // Several branches, none at the Zensavo Data branch {0}: an error, nothing sent.
                "place Curve as c", "set c.Curve {1} = " + Rectangle, "set c.Curve {2} = " + Rectangle,
                "wire c.Curve -> sbu.Site Boundary",
                "set sbu.Send = true", "solve sbu", "print sbu", "set sbu.Send = false");
            Assert.Contains("Error: No curves connected, connect closed curves to set the site boundary", output);
            Assert.Contains("Error: No curves found for path {0}, check the input tree structure", output);
            Assert.Empty(actions);

            // Story walls on several branches, none at the second story's path: the first story still gets its walls.
            const string line = "(1000,1000,0) (4000,1000,0)";
            // Branch {0;1;0} matches a story's path and {0;9;9} matches none. The unmatched branch
            // is skipped without an error, so exactly one addStoryWalls action is expected.
            var walls = RunAndListActions("place Story as s", "wire z.ZD -> s.ZD",
                "place Story Wall Upload as sw", "wire z.ZD -> sw.ZD", "wire s.Id -> sw.Id", "set sw.Walls Width = 200",
                "set sw.Walls {0;1;0} = " + line, "set sw.Walls {0;9;9} = " + line, "set sw.Send = true", "solve sw", "print sw");
            Assert.DoesNotContain("Error", walls.Output);
            Assert.Equal(new[] { "addStoryWalls" }, walls.Actions);

            // Several story ids in one Id branch: only the first is read, so only that story is cleared.
            var variantId = ZensavoPanelState.Current.Variant.Id;
            // Both ids, separated by a semicolon, land in one branch. Getting only one remove and
            // add pair shows the second id was ignored.
            var flat = RunAndListActions($"set sw.Id = {variantId}_1-0; {variantId}_1-1", "set sw.Walls = " + line,
                "set sw.Remove Walls = true", "solve sw", "print sw", "set sw.Remove Walls = false");
            Assert.Equal(new[] { "removeStoryPlans", "addStoryWalls" }, flat.Actions);

            // A width written with a comma decimal is refused, not read as another width.
            var comma = RunAndListActions("set sw.Walls Width = 250,5", "solve sw", "print sw", "set sw.Send = false");
            Assert.Contains("Error: Wall width must be a number in mm with a dot decimal separator (got 250,5)", comma.Output);
            // Send is switched off in the same run, so later tests start with the component
            // unarmed.
            Assert.Empty(comma.Actions);
        }

        [Fact]
        public void ObjectLibraryListsAndDrawsObjectsAndUploadCreatesOne()
        {
            // Only signs in; the object library needs no loaded variant.
            HostSession.SignIn();
            // The six-digit suffix separates this run's objects from earlier ones. The Filter line
            // later selects them with name*.
            var name = "Chair " + random.Next(100000, 999999);
            var output = HostSession.Run(
                "place Object Library Upload as olu", "set olu.Object 2d = (0,0,0) (800,0,0) (800,600,0) (0,600,0) (0,0,0)",
                $"set olu.Name = {name}", "set olu.Tags = chair; seat", "set olu.Send = true", "solve olu", "print olu", "set olu.Send = false");
            // An object created without a 2d symbol yet (as the panel's "+" leaves it) keeps its branch in Object 2d.
            SyncHelper.CreateFurnitureObject(name + " bare", RhinoHelper.PluginConfig).Wait();
            output += HostSession.Run(
                "place Object Library as ol", "set ol.Load Objects = true", $"set ol.Filter = {name}*", "solve ol", "print ol",
                "place Object Library as org", "set org.Organization = Zensavo", "set org.Load Objects = true", "solve org", "print org",
                // A Name branch without an Object 2d branch uploads that object without shapes, and the others still upload.
                "place Object Library Upload as two", $"set two.Name = {name} a", $"set two.Name {{1}} = {name} b", "set two.Object 2d = " + Rectangle,
                "set two.Send = true", "solve two", "print two", "set two.Send = false");

            // Cuts the output down to the ol section, ending where the org section starts, so
            // organisation objects cannot satisfy the checks on this run's objects.
            var created = output.Substring(output.IndexOf("ol (Object Library)")).Split(new[] { "org (" }, StringSplitOptions.None)[0];
            Assert.Contains("Object 2d:\n    {0} (1): Polyline closed 5 points [0,0,0 to 800,600,0]\n    {1} (1): <null>\n", created.Replace("\r", ""));
            // The b object is checked through the server's object listing instead of the two
            // component's printout.
            Assert.Contains(name + " b", SyncHelper.FetchPlanObjects("", RhinoHelper.PluginConfig).Result.Select(o => o.Name));
            Assert.Contains("{0} (2): chair | seat", created);
            Assert.Contains("{0} (1): " + name, created);
            var organisation = output.Substring(output.IndexOf("org (Object Library)"));
            // These are organisation objects from the server's data. Only the start of the first
            // Object 2d branch is checked, not how many items it holds.
            Assert.Contains("Double bed", organisation);
            Assert.Contains("Dining table", organisation);
            Assert.Contains("Object 2d:\n    {0} (", organisation.Replace("\r", ""));
            Assert.DoesNotContain("Error", output);
        }

        [Fact]
        public void GeneratePlanJobsReturnResultsForAClosedRectangle()
        {
            HostSession.LoadVariant();
            // Each trigger is solved once off and once on before printing, so the printed values
            // come from the solve with the trigger on.
            var output = HostSession.Run(
                "place Start Generate Plan as sg", "set sg.Bounds = " + Rectangle, "set sg.Send = false", "solve sg", "set sg.Send = true", "solve sg", "print sg",
                "place Fetch Generate Plan Results as fg", "wire sg.Job ID -> fg.Job ID", "solve fg", "print fg",
                "place Generate Plan as gp", "set gp.Bounds = " + Rectangle, "set gp.Generate = false", "solve gp", "set gp.Generate = true", "solve gp", "print gp");

            Assert.Matches(@"Job ID:\s+\{0\} \(1\): job-", output);
            Assert.Matches(@"Status:\s+\{0\} \(1\): succeeded", output);
            Assert.Matches(@"Result IDs:\s+\{0\} \(1\): res-", output);
            Assert.Contains("fg (Fetch Generate Plan Results): Done", output);
            // Each Plan Templates entry is a JSON string whose id starts with res-. The single \d
            // allows a count from 0 to 9.
            Assert.Matches(@"gp \(Generate Plan\).*\s+Plan Templates:\s+\{0\} \(\d\): \{""id"":""res-", output);
            Assert.DoesNotContain("Error", output);

            // A submission cancelled while it waits (a new solution starts) leaves Send armed: the next solve submits.
            var start = (GrasshopperAsyncComponent.GH_AsyncComponent)HostSession.Host.Canvas.Components["sg"];
            HostSession.Run("set sg.Send = false", "solve sg", "set sg.Send = true");
            // With WaitForWorkers off, ComputeData starts the submission without waiting, so the
            // cancellation request arrives while it is pending. Wait then allows up to 30 seconds
            // for the workers to finish.
            start.WaitForWorkers = false;
            start.ComputeData();
            start.RequestCancellation();
            Assert.True(start.Wait(30000));
            // Restored so that the next Run waits for its result, as in every other solve.
            start.WaitForWorkers = true;
            var again = HostSession.Run("solve sg", "print sg");
            var jobId = new Regex(@"Job ID:\s+\{0\} \(1\): (job-\S+)");
            // A job id different from the first run's shows that the still-armed Send submitted a
            // new job rather than reprinting the old one.
            Assert.NotEqual(jobId.Match(output).Groups[1].Value, jobId.Match(again).Groups[1].Value);
            Assert.Matches(jobId, again);
        }

        [Fact]
        public void GeneratePlanClassifiesBoundEdgesByTheEntranceAndOuterLines()
        {
            HostSession.LoadVariant();
            // With debug information on, the component logs its request to the command line, where
            // RunAndReadCommandLine captures it. The finally block switches it off even if the run
            // throws.
            HostSession.Run("click Advanced", "check Show debug information = on");
            string captured;
            try
            {
                captured = HostSession.RunAndReadCommandLine("place Generate Plan as gpc", "set gpc.Bounds = " + Rectangle,
                    // Entrance on part of the bottom edge, an outer wall along the whole right edge.
                    "set gpc.Entrance = (2000,0,0) (4000,0,0)", "set gpc.Outer Walls = (10000,0,0) (10000,8000,0)",
                    "set gpc.Generate = false", "solve gpc", "set gpc.Generate = true", "solve gpc");
            }
            finally { HostSession.Run("check Show debug information = off"); }

            // Single requires exactly one logged request line. The JSON is the text after its
            // marker.
            var json = captured.Split('\n').Single(l => l.Contains("GeneratePlan request: ")).Split(new[] { "GeneratePlan request: " }, StringSplitOptions.None)[1];
            // Each segment is reduced to its type plus start and end x,y, so z values and any
            // other fields are ignored.
            var segments = JObject.Parse(json)["params"]["adjacentSegments"]
                .Select(s => $"{s["type"]} {Point(s["lineSegment"], 0)}-{Point(s["lineSegment"], 1)}").ToList();
            // Bounds go clockwise from (0,0): up the left edge, along the top, down the right, back along the bottom.
            Assert.Equal(new[]
            {
                "simple 0,0-0,8000", "simple 0,8000-10000,8000", "outer 10000,8000-10000,0",
                "simple 10000,0-4000,0", "entrance 4000,0-2000,0", "simple 2000,0-0,0",
            }, segments);
        }

        /// <summary>
        /// Reads x and y of point end, 0 for the start and 1 for the end, as doubles, so 10000.0
        /// prints as 10000.
        /// </summary>
        static string Point(JToken lineSegment, int end) => $"{(double)lineSegment["points"][end][0]},{(double)lineSegment["points"][end][1]}";

        [Fact]
        public void SageMakerReturnsImagesForEachPrompt()
        {
            HostSession.SignIn();
            // Results per Prompt = 2 with a single prompt should give two images in branch {0},
            // which is what the pattern below checks.
            var output = HostSession.Run("place SageMaker as sm", "set sm.Prompt = a house by the sea", "set sm.Image = base image",
                "set sm.Mask Image = mask", "set sm.Inference Steps = 10", "set sm.Guidance Scale = 7.5", "set sm.Results per Prompt = 2",
                "set sm.run = true", "solve sm", "print sm");
            Assert.Matches(@"Generated Images:\s+\{0\} \(2\): iVBOR\S+ \| iVBOR", output);
        }
    }
}

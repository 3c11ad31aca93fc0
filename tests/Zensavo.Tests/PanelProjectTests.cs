/*
 * Drives the Zensavo panel through scripted steps (click, choose, wait, answer) and checks the
 * resulting screen text, document layers and panel state. Each test starts by signing in or
 * loading a variant through HostSession, then works on the one shared document and panel. Several
 * tests change shared host state, such as the poll timer interval, a server-side poll flag,
 * document units or the selected variant, inside try/finally so that later tests start from the
 * defaults again. The helpers read the registered panel and the host document, pick whichever
 * variant is not loaded, and count objects on layers by full path.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using EvnoLio;
using Rhino;
using Rhino.UI;
using Rhino.UI.EtoHost;
using Xunit;

namespace Zensavo.Tests
{
    // Jobs R3 (sign in/out), R4 (pick organisation, project, variant), R5 (load a variant),
    // R8 (Force Reload), R11 (unlink) and R15 (units), played through the panel as the user does.
    public class PanelProjectTests
    {
        /// <summary>
        /// An expression-bodied property, so the panel is looked up by id on every access and never
        /// cached; the cast fails if the registered panel is not a ZensavoPanel.
        /// </summary>
        static ZensavoPanel Panel => (ZensavoPanel)Panels.GetPanel(ZensavoPanel.PanelId);
        static RhinoDoc Doc => HostSession.Host.Doc;

        /// <summary>
        /// Runs the panel call through HostEto and fails the test if its task has not finished
        /// within the host timeout. The "show" step follows so the screen is read after the call
        /// has completed.
        /// </summary>
        static void RunOnUi(Func<Task> panelCall)
        {
            Assert.True(HostEto.Run(panelCall).Wait(RhinoHost.Host.Timeout));
            HostSession.Run("show");
        }

        /// <summary>
        /// Returns whichever of "Option A" and "Option B" is not loaded, so each load switches
        /// variants; with no variant loaded (null) it returns "Option A".
        /// </summary>
        static string OtherVariant() => ZensavoPanelState.Current.Variant?.Name == "Option A" ? "Option B" : "Option A";

        /// <summary>Loads the variant from the Project tab, dropping unsynced edits if asked.</summary>
        static void Load(string variant)
        {
            // The project is chosen before the variant, and Load Variant is clicked last.
            // FinishLoad then runs before the caller inspects the document.
            HostSession.Run("click Project", "choose Harbour Lane", "choose " + variant, "click Load Variant");
            HostSession.FinishLoad();
        }

        /// <summary>
        /// Returns -1 when no live layer has the full path, so a missing layer can be told apart
        /// from an empty one (0). Deleted layers are skipped because they stay in the layer table,
        /// and only objects directly on the layer are counted.
        /// </summary>
        static int Count(string layerPath)
        {
            var layer = Doc.Layers.FirstOrDefault(l => !l.IsDeleted && l.FullPath == layerPath);
            return layer == null ? -1 : Doc.Objects.FindByLayer(layer).Length;
        }

        /// <summary>
        /// Sums the objects on the layer and on every live layer below it. The "::" in the prefix
        /// test keeps a sibling such as "Zensavo::building massX" from matching "Zensavo::building
        /// mass". A missing layer gives 0, not -1.
        /// </summary>
        static int CountWithSublayers(string layerPath) =>
            Doc.Layers.Where(l => !l.IsDeleted && (l.FullPath == layerPath || l.FullPath.StartsWith(layerPath + "::"))).Sum(l => Doc.Objects.FindByLayer(l).Length);

        [Fact]
        public void SignInStaysSignedInUntilSignOutAndCancelStopsThePoll()
        {
            HostSession.SignIn();
            // Sign-in state is read from the Account tab's label text, returned by the "show"
            // step.
            Assert.Contains("Label \"Signed in as demo@platform.example\"", HostSession.Run("click Account", "show"));

            // Refresh runs on the UI thread after sign-out, so the Account tab is redrawn from the
            // signed-out state before it is checked.
            HostSession.Run("click Sign Out", "wait Sign In");
            RunOnUi(() => Panel.Refresh());
            HostSession.Run("click Account");
            Assert.Contains("Button \"Sign In\"", HostSession.Screen);
            Assert.DoesNotContain("Signed in as", HostSession.Screen);

            // Cancel stops the poll: approving the sign-in page afterwards signs nobody in.
            HostSession.Run("click Sign In", "click Copy URL to Clipboard", "answer OK", "click Ok", "click Cancel", "browse");
            // The sleep leaves time in which a poll that was still running would have completed
            // the sign-in.
            Thread.Sleep(2500);
            HostSession.Run("click Account");
            Assert.DoesNotContain("Signed in as", HostSession.Screen);
            // The Sign In button must also be enabled again, so Cancel has reset the controls as
            // well as stopping the poll.
            Assert.DoesNotContain("Button \"Sign In\" (disabled)", HostSession.Screen);

            // The poll gives up when its timeout passes (180 s, shortened here).
            var timeout = (System.Timers.Timer)typeof(ZensavoPanel).GetField("_timeoutTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The private static timer is reached by reflection; GetValue(null) works only because
            // the field is static.
            timeout.Interval = 1500;
            try
            {
                HostSession.Run("click Sign In", "click Ok", "wait Login timed out, please try again", "answer OK");
                Assert.True(HostEto.WaitUntil(() => !HostSession.Screen.Contains("Button \"Sign In\" (disabled)"), RhinoHost.Host.Timeout));
            }
            finally
            {
                // Restored in finally so later tests get the full 180000 ms (180 s) timeout even
                // when the wait above fails.
                timeout.Interval = 180000;
            }

            // The link button opens a dialog whose text box holds the web app address; Ok closes
            // it again.
            HostSession.Run("click Go to floorplanning.example");
            Assert.Contains("TextBox = \"https://app.platform.example\"", HostSession.Screen);
            HostSession.Run("click Ok");

            // A poll that cannot reach the server is tried again: the sign-in completes once it can.
            var server = new HttpClient();
            // The test endpoint makes the server drop code polls while its flag is true. The sleep
            // lets at least one poll fail before finally clears the flag.
            server.PostAsync("https://api-dev.platform.example/test/drop_code_poll", new StringContent("true")).Wait();
            try
            {
                HostSession.Run("click Sign In", "click Copy URL to Clipboard", "answer OK", "click Ok");
                Thread.Sleep(2500);
            }
            finally
            {
                server.PostAsync("https://api-dev.platform.example/test/drop_code_poll", new StringContent("false")).Wait();
            }
            // Approving in the browser after the flag is cleared must still sign in, which shows
            // that the poll kept retrying after its failures.
            HostSession.Run("browse", "wait Harbour Lane");
            Assert.Contains("Label \"Signed in as demo@platform.example\"", HostSession.Run("click Account", "show"));
        }

        [Fact]
        public void ProjectTabListsTheOrganisationsProjectsAndLiveVariants()
        {
            HostSession.SignIn();
            // The loaded variant's name is kept so that finally can choose it again, leaving the
            // combo box as later tests expect.
            var loaded = ZensavoPanelState.Current.Variant?.Name;
            try
            {
                HostSession.Run("click Account", "choose Studio North in Organization", "click Project");
                // Studio North lists only Mill Street, and nothing is selected right after the
                // organisation is switched.
                Assert.Contains("ComboBox #ProjectComboBox = \"\" (none selected) items: [\"Mill Street\"]", HostSession.Screen);

                HostSession.Run("click Account", "choose Zensavo in Organization", "click Project", "choose Harbour Lane");
                var screen = HostSession.Screen;
                Assert.Contains("items: [\"Harbour Lane\"]", screen);
                Assert.Contains("\"Option A\"", screen);
                Assert.Contains("\"Option B\"", screen);
                Assert.DoesNotContain("Option C (old)", screen);

                HostSession.Run("choose " + OtherVariant());
                Assert.Contains("= \"" + OtherVariant() + "\" items:", HostSession.Screen);
                // The line break straight after the button text shows the label has no
                // "(disabled)" suffix, so choosing a variant enables Load Variant.
                Assert.Contains("Button \"Load Variant\"" + Environment.NewLine, HostSession.Screen);
            }
            finally
            {
                if (loaded != null) HostSession.Run("choose " + loaded);
            }
        }

        [Fact]
        public void LoadVariantWritesTheZensavoLayersLinksTheFileAndALaterStartRestoresIt()
        {
            HostSession.SignIn();
            var variant = OtherVariant();
            Load(variant);
            var state = ZensavoPanelState.Current;
            Assert.Equal(variant, state.Variant.Name);
            Assert.Contains("Button \"Sync\"", HostSession.Screen);
            // Each of the three input layers must hold objects on itself or on a sublayer. The
            // interior block layer holds exactly one object directly, the block instance.
            foreach (var layer in new[] { "building mass", "custom geometry", "site boundary" })
                Assert.True(CountWithSublayers("Zensavo::" + layer) >= 1, layer + " is empty");
            Assert.Equal(1, Count("Zensavo::building interior block"));
            var block = Doc.InstanceDefinitions.Single(d => !d.IsDeleted && d.Name == "Zensavo Building Positiong1");
            // The layer path of every object inside the block definition; each listed part must
            // appear as a sublayer under the interior block layer.
            var blockLayers = block.GetObjects().Select(o => Doc.Layers[o.Attributes.LayerIndex].FullPath).ToList();
            foreach (var part in new[] { "programs", "structure", "windows", "balconies" })
                Assert.Contains(blockLayers, p => p.StartsWith("Zensavo::building interior block::" + part + "::"));
            Assert.True(state.ViewportOverlay.TotalGfa > 0);
            // The link to the server is stored as user strings on the Zensavo root layer, so it is
            // written into the saved file with it.
            var link = LayerHelper.FindZensavoLayer(Doc);
            Assert.Equal(state.Variant.Id, link.GetUserString("variantId"));
            Assert.Equal("proj-harbour", link.GetUserString("projectId"));
            Assert.Equal("org-zensavo", link.GetUserString("organizationId"));

            // Reopening the saved file: a later start stays signed in and selects the linked project and variant.
            var file = Path.Combine(Path.GetTempPath(), "linked-" + Guid.NewGuid().ToString("N") + ".3dm");
            // The file name is new on each run (a GUID), so a save never overwrites an earlier
            // run's file.
            Assert.Contains("Saved " + file, HostSession.Run("save " + file));
            // StartAgain reopens the saved file and runs the listed steps. Reaching Sync without a
            // new load shows that the link and the selection were restored from the file.
            var screen = HostSession.StartAgain(file, "Zensavo", "wait Sync", "click Project", "show");
            Assert.Contains("ComboBox #ProjectComboBox = \"Harbour Lane\"", screen);
            Assert.Contains("= \"" + variant + "\" items:", screen);
            Assert.Contains("Button \"Sync\"", screen);
        }

        [Fact]
        public void ForceReloadDropsLocalEditsAndDownloadsTheVariantAgain()
        {
            HostSession.LoadVariant();
            var masses = Count("Zensavo::building mass");
            // Deleting one mass object makes the document differ from the server copy, which the
            // panel reports as changes to sync.
            var mass = Doc.Objects.FindByLayer(Doc.Layers.First(l => !l.IsDeleted && l.FullPath == "Zensavo::building mass"))[0];
            HostEto.Run(() => Doc.Objects.Delete(mass, true, true));
            Assert.Contains("There are changes to sync", HostSession.Run("click Project", "show"));

            HostSession.Run("click Force Reload");
            // Force Reload with pending edits first asks whether to sync them. Answering No drops
            // the edits, so the mass count returns to its value from before the delete.
            Assert.Equal("Sync changes to Option A?", HostEto.PendingMessageBox?.Text);
            HostSession.Run("answer No", "wait All synced with Zensavo!");
            Assert.Equal(masses, Count("Zensavo::building mass"));
            Assert.Contains("Label \"All synced with Zensavo!\"", HostSession.Screen);
        }

        [Fact]
        public void UnlinkKeepsTheDataOnARenamedLayerOrRemovesIt()
        {
            HostSession.LoadVariant();
            HostSession.Run("click Unlink file but keep data");
            Assert.Null(LayerHelper.FindZensavoLayer(Doc));
            // Last is used because earlier runs may have left other "Zensavo Unlinked" roots. Its
            // variantId user string is empty, so it is no longer found as the Zensavo layer.
            var kept = Doc.Layers.Last(l => !l.IsDeleted && l.ParentLayerId == Guid.Empty && l.Name.StartsWith("Zensavo Unlinked "));
            Assert.True(string.IsNullOrEmpty(kept.GetUserString("variantId")));
            Assert.True(Count(kept.Name + "::building mass") >= 1);

            HostSession.LoadVariant();
            // The user was drawing on a Zensavo layer.
            HostEto.Run(() => Doc.Layers.SetCurrentLayerIndex(Doc.Layers.FindByFullPath("Zensavo::building mass", -1), true));
            // Unlinked roots are counted before and after the remove option to show that it makes
            // no renamed copy.
            var unlinked = Doc.Layers.Count(l => !l.IsDeleted && l.Name.StartsWith("Zensavo Unlinked "));
            HostSession.Run("click Unlink file and remove Data");
            Assert.Equal(unlinked, Doc.Layers.Count(l => !l.IsDeleted && l.Name.StartsWith("Zensavo Unlinked ")));
            Assert.Null(ZensavoPanelState.Current.Variant);
            // No live layer named Zensavo or lying below it may remain, and no block definition
            // whose name starts with the building position prefix.
            Assert.DoesNotContain(Doc.Layers, l => !l.IsDeleted && (l.FullPath == "Zensavo" || l.FullPath.StartsWith("Zensavo::")));
            Assert.DoesNotContain(Doc.InstanceDefinitions, d => !d.IsDeleted && d.Name.StartsWith("Zensavo Building Position"));
            Assert.Contains("Select Project, Variant and click Load", HostSession.Screen);
        }

        [Fact]
        public void DocumentUnitsReachTheSdkAndAnUnsupportedUnitIsConvertedToMillimetresOnLoad()
        {
            HostSession.SignIn();
            // Units change inside try, so finally always sets the document back to millimetres for
            // later tests.
            try
            {
                HostSession.Run("units Meters");
                // Meters in the document reach the SDK as its m unit.
                Assert.Equal(UnitHandler.UnitType.m, UnitHandler.Units);

                HostSession.Run("units Microns");
                var variant = OtherVariant();
                HostSession.Run("click Project", "choose Harbour Lane", "choose " + variant, "click Load Variant");
                // Microns are not supported, so loading first asks to switch. Answering Yes
                // converts the document to millimetres before the load finishes.
                Assert.Contains("This document is in microns. Do you want to change the document to millimeters?", HostEto.PendingMessageBox?.Text);
                HostSession.Run("answer Yes");
                HostSession.FinishLoad();
                Assert.Equal(UnitSystem.Millimeters, Doc.ModelUnitSystem);
                Assert.Equal(UnitHandler.UnitType.mm, UnitHandler.Units);
                Assert.Equal(variant, ZensavoPanelState.Current.Variant.Name);
            }
            finally
            {
                HostSession.Run("units Millimeters");
            }
        }
    }
}

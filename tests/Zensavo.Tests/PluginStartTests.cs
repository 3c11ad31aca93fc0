using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Eto.Forms;
using Rhino.UI;
using Rhino.UI.EtoHost;
using Xunit;

namespace Zensavo.Tests
{
    // Jobs R1 (load the plug-in), R2 (open the panel) and the update check of R14.
    public class PluginStartTests
    {
        [Fact]
        public void PluginLoadsRegistersThePanelAndSetsUpAnalytics()
        {
            Assert.NotNull(HostSession.Host);
            Assert.StartsWith("Zensavo plug-in loaded: Success", HostSession.Output);
            // The session's Zensavo command opened the panel OnLoad registered.
            Assert.IsType<ZensavoPanel>(Panels.GetPanel(ZensavoPanel.PanelId));
            Assert.NotNull(Segment.Analytics.Client);
        }

        [Fact]
        public void CommandOpensThePanelWithTheAccountTabWhenSignedOut()
        {
            HostSession.Run("click Account");
            if (HostSession.Screen.Contains("Sign Out")) HostSession.Run("click Sign Out", "wait Sign In");
            var screen = HostSession.Screen;
            Assert.Contains("Tab \"Account\" [selected]", screen);
            Assert.Contains("Button \"Sign In\"", screen);
        }

        [Fact]
        public void OutdatedPluginShowsOnlyTheAboutTab()
        {
            var client = new HttpClient();
            client.PostAsync("https://api.platform.example/test/min_plugin_version", new StringContent("99.0")).Wait();
            try
            {
                var screen = HostSession.StartAgain(null, "Zensavo", "wait outdated", "show");
                Assert.Contains("Tab \"Zensavo plugin is outdated, please Update\" [selected]", screen);
                Assert.DoesNotContain("Tab \"Account\"", screen);
                Assert.DoesNotContain("Tab \"Project\"", screen);
            }
            finally
            {
                client.PostAsync("https://api.platform.example/test/min_plugin_version", new StringContent("0.0.0")).Wait();
            }
        }

        [Fact]
        public void UpdateCheckOffersTheNewestReleaseWhetherStableOrPreRelease()
        {
            HostSession.SignIn(); // the About tab shows once signed in
            var sources = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "stable-source-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(sources, "zensavo-2.2.0-rh8_0-any.yak"), "");
            var panel = (ZensavoPanel)Panels.GetPanel(ZensavoPanel.PanelId);
            Func<string> check = () =>
            {
                typeof(CheckForUpdates).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                HostEto.Run(() => panel.CheckForNewPluginVersion()).Wait();
                HostSession.Run("click About*");
                return HostSession.Screen;
            };
            HostSession.Run("sources " + sources);
            try
            {
                // The developer build (net48) takes pre-releases too; with none published the stable release is offered.
                Assert.Contains("Button \"Update to version 2.2.0\"", check());
                // An older pre-release does not hide the newer stable release.
                File.WriteAllText(Path.Combine(sources, "zensavo-2.1.0-pre1-rh8_0-any.yak"), "");
                Assert.Contains("Button \"Update to version 2.2.0\"", check());
            }
            finally
            {
                HostSession.Run("sources ");
                Rhino.ApplicationSettings.PackageManagerSettings.Sources = null;
                typeof(CheckForUpdates).GetField("_client", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                if (HostEto.Find("About*") is TabPage tab) HostEto.Run(() => tab.Text = "About");
            }
        }
    }
}

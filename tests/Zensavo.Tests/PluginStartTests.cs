/*
 * Drives a running host session to check plug-in start-up. It checks the load message, the panel
 * reached through its registered id, the analytics client, the signed-out Account tab and the
 * outdated-version view. All tests share HostSession's single session and its screen text, so each
 * one first brings that session to the state it needs.
 */
using System;
using System.Net.Http;
using System.Text;
using Rhino.UI;
using Xunit;

namespace Zensavo.Tests
{
    // Jobs R1 (load the plug-in) and R2 (open the panel).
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
            // Signs out first if an earlier test left the session signed in, waiting for Sign In
            // so that the screen read next is the signed-out one.
            if (HostSession.Screen.Contains("Sign Out")) HostSession.Run("click Sign Out", "wait Sign In");
            var screen = HostSession.Screen;
            Assert.Contains("Tab \"Account\" [selected]", screen);
            Assert.Contains("Button \"Sign In\"", screen);
        }

        [Fact]
        public void OutdatedPluginShowsOnlyTheAboutTab()
        {
            var client = new HttpClient();
            // Raising the minimum plug-in version to 99.0 on the test server is what the restart
            // below relies on to show the outdated view.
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
                // Puts the minimum back to 0.0.0 even when an assertion fails, so later sessions
                // are not held at the outdated view.
                client.PostAsync("https://api.platform.example/test/min_plugin_version", new StringContent("0.0.0")).Wait();
            }
        }
    }
}

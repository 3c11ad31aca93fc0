/*
 * A modal prompt shown when geometry has issues, letting the user either sync anyway or stop. The
 * static Show builds it with the caller's message and title, blocks on ShowModal and returns
 * Result. Sync Anyway sets SyncWithIssues, while Cancel and Escape set StopSync, and each then
 * closes the dialog.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;

namespace Zensavo
{
    public class GeometryIssuesDialog : Dialog
    {
        public enum GeometryIssuesDialogButtons
        {
            SyncWithIssues,
            StopSync
        }

        /// <summary>
        /// Starts as StopSync, so a window closed without pressing a button reads as stopping the
        /// sync.
        /// </summary>
        public GeometryIssuesDialogButtons Result { get; set; } = GeometryIssuesDialogButtons.StopSync;

        public GeometryIssuesDialog(string message, string title)
        {
            Size = new Size(400, 185);
            // Only Escape is bound, and Enter does nothing here, so syncing with issues always
            // needs the Sync Anyway button.
            KeyUp += OnKeyPressed;

            var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };
            Title = title;
            layout.Add(new Label { Text = message, TextAlignment = TextAlignment.Center });
            Button btnContinue = new ZensavoEtoButton { Text = "Sync Anyway", Width = 80, Height = 20 };
            Button btnCancel = new ZensavoEtoButton { Text = "Cancel", Width = 80, Height = 20};

            btnContinue.Click += ContinueButtonClicked;
            btnCancel.Click += OnCancelClicked;

            layout.BeginCentered();
            layout.AddRow(btnContinue, btnCancel);
            layout.EndCentered();

            Content = layout;
        }

        void ContinueButtonClicked(object sender, EventArgs e)
        {
            Result = GeometryIssuesDialogButtons.SyncWithIssues;
            Close();
        }

        void OnKeyPressed(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Escape) OnCancelClicked(sender, e);
        }


        void OnCancelClicked(object sender, EventArgs e)
        {
            // Assigned again because Result has a public setter and may have changed since
            // construction.
            Result = GeometryIssuesDialogButtons.StopSync;
            Close();
        }

        /// <summary>
        /// Blocks until the dialog closes. It then returns the Result set by whichever button or
        /// key closed it, or StopSync when its window was closed.
        /// </summary>
        public static GeometryIssuesDialogButtons Show(string message, string title)
        {
            var issuesWindow = new GeometryIssuesDialog(message, title);
            issuesWindow.ShowModal();

            return issuesWindow.Result;
        }

    }
}

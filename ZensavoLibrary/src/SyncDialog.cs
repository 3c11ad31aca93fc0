/*
 * A modal prompt for resolving conflicting geometry between Rhino and the web app. Choosing Rhino
 * or Web App first stores that choice in Result. AreYouSure then asks for a Yes/No confirmation
 * and turns a No into Cancel, and in every case the dialog then closes. Callers read Result
 * afterwards, which is Cancel if the window was closed without a choice.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;

namespace Zensavo
{
    class SyncDialog : Dialog
    {
        public enum SyncDialogButtons
        {
            Rhino,
            WebApp,
            Cancel
        }

        public SyncDialogButtons Result { get; set; } = SyncDialogButtons.Cancel;

        public SyncDialog()
        {
            Size = new Size(400, 150);
            var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };
            layout.Add(new Label { Text = "Rhino and Web App have conflicting geometry.\nProceed with geometry from", TextAlignment = TextAlignment.Center });
            Button rhinoButton = new ZensavoEtoButton { Text = "Rhino", Width = 60 };
            Button webAppButton = new ZensavoEtoButton { Text = "Web App", Width = 60 };
            Button cancelButton = new ZensavoEtoButton { Text = "Cancel", Width = 60 };

            rhinoButton.Click += OnRhinoClicked;
            webAppButton.Click += OnWebAppClicked;
            cancelButton.Click += OnCancelClicked;

            layout.BeginCentered();
            layout.AddRow(rhinoButton, webAppButton, cancelButton);
            layout.EndCentered();

            Content = layout;
        }

        public void OnRhinoClicked(object sender, EventArgs e)
        {
            Result = SyncDialogButtons.Rhino;
            // Result is set before asking, so the confirmation only has to undo it on No.
            AreYouSure("This will overwrite affected geometry in the web app.\nAre you sure ? ");
        }

        public void OnWebAppClicked(object sender, EventArgs e)
        {
            Result = SyncDialogButtons.WebApp;
            AreYouSure("This will overwrite affected geometry in Rhino.\nAre you sure ? ");
        }

        public void OnCancelClicked(object sender, EventArgs e)
        {
            Result = SyncDialogButtons.Cancel;
            Close();
        }

        public void AreYouSure(string msg)
        {
            var result = UIThreadHelper.ShowDialog(msg, "Are You Sure?", MessageBoxButtons.YesNo, MessageBoxType.Question);

            // Only an explicit No reverts the choice, and Yes keeps the value set by the button
            // handler.
            if (result == DialogResult.No)
            {
                Result = SyncDialogButtons.Cancel;
            }
            // Closes on both answers, so a No ends the dialog with Cancel rather than letting the
            // user pick again.
            Close();
        }
    }
}

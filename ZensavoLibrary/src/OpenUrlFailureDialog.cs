/*
 * A modal notice shown when a URL cannot be opened, giving the user two ways to get it into a
 * browser. The URL sits in a text box they can select from, and a button copies it to the
 * clipboard. Ok just closes the dialog, and nothing is returned.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Rhino;

namespace Zensavo
{
    public class OpenUrlFailureDialog : Dialog
    {
        public OpenUrlFailureDialog(string url)
        {
            
            Size = new Size(400, 200);

            var layout = new DynamicLayout
            {
                Size = new Size(240, -1),
                DefaultSpacing = new Size(40, 20),
                DefaultPadding = new Padding(10)
            };

            layout.Add(new Label
            {
                Text = "Unable to open URL. Please copy the URL below and paste it in your browser",
                TextAlignment = TextAlignment.Center
            });
            layout.Add(new TextBox
            {
                Text = url,
                TextAlignment = TextAlignment.Center,
            });
            Button okButton = new ZensavoEtoButton { Text = "Ok", Width = 60 };
            Button copyToClipBoardButton = new ZensavoEtoButton { Text = "Copy URL to Clipboard", Width = 60};
            okButton.Click += OnOkClicked;

            copyToClipBoardButton.Click += (sender, e) =>
            {
                Clipboard.Instance.Text = url;
                UIThreadHelper.ShowInfo("URL copied to clipboard", "Success");
                // Raises the dialog again after the info message box, so it is back in front for
                // Ok.
                BringToFront();
            };

            layout.BeginCentered();
            layout.AddRow(okButton, copyToClipBoardButton);
            layout.EndCentered();

            Content = layout;
            // Keeps the dialog above other windows, such as a browser the user switches to.
            Topmost = true;
        }

        void OnOkClicked(object sender, EventArgs e)
        {
            Close();
        }
    }
}

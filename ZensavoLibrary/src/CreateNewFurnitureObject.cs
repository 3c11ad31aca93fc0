/*
 * A modal prompt that asks for the name of a new furniture object. The user types into a single
 * text box. The Ok button or the Enter key runs the Ok handler, which closes the dialog with an Ok
 * result and the typed text in ObjectName. Cancel or Escape closes it with a Cancel result.
 * Callers read DialogResult and ObjectName after the dialog closes.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Zensavo
{
    public class CreateNewFurnitureObject : Dialog
    {
        private readonly TextBox nameTextBox;
        /// <summary>
        /// Set only by the two button handlers, so closing the window any other way leaves it at
        /// its prior value.
        /// </summary>
        public DialogResult DialogResult { get; set; }

        /// <summary>
        /// Stays null until the Ok handler accepts a non-empty name.
        /// </summary>
        public string ObjectName { get; set; }

        public CreateNewFurnitureObject()
        {
            Size = new Size(400, 180);

            var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };
            layout.Add(new Label { Text = "Please enter a name for the new object", TextAlignment = TextAlignment.Center });
            nameTextBox = new TextBox();
            // KeyUp lets Enter and Escape act as the Ok and Cancel buttons while typing.
            nameTextBox.KeyUp += OnNameTextBoxKeyUp;
            layout.Add(nameTextBox);

            nameTextBox.Focus();
            Button okButton = new ZensavoEtoButton { Text = "Ok", Width = 60 };
            Button cancelButton = new ZensavoEtoButton { Text = "Cancel", Width = 60 };

            okButton.Click += OnOkClicked;
            cancelButton.Click += OnCancelClicked;

            layout.BeginCentered();
            layout.AddRow(okButton, cancelButton);
            layout.EndCentered();

            Content = layout;
        }

        void OnCancelClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        void OnOkClicked(object sender, EventArgs e)
        {
            // Null or empty text shows an error and leaves the dialog open, so ObjectName and the
            // Ok result are set only when at least one character was typed. Text made only of
            // spaces passes this check.
            if (nameTextBox.Text == null || nameTextBox.Text.Length == 0)
            {
                UIThreadHelper.ShowError("You have to enter a name", "Missing Name");
            }
            else
            {
                DialogResult = DialogResult.Ok;
                ObjectName = nameTextBox.Text;
                Close();
            }
        }

        void OnNameTextBoxKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter) OnOkClicked(sender, e);
            if (e.Key == Keys.Escape) OnCancelClicked(sender, e);
        }
    }
}

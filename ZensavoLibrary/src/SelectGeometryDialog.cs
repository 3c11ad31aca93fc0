/*
 * A modal prompt that offers up to three choices about geometry: Continue Anyway, a select button
 * and Cancel. The constructor builds one button per choice through MakeButton, whose click handler
 * stores its own enum value in Result and closes the dialog. Enter maps to SelectGeometry and
 * Escape to Cancel. ForGeometryType is a preset for unsupported geometry that drops the continue
 * choice, and callers read Result once the dialog closes.
 */
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Geometry;

namespace Zensavo
{
    public class SelectGeometryDialog : Dialog
    {
        public enum SelectGeometryDialogButtons
        {
            Ok,
            SelectGeometry,
            Cancel
        }

        /// <summary>
        /// Cancel is the value left when the window is closed without a button or key.
        /// </summary>
        public SelectGeometryDialogButtons Result { get; set; } = SelectGeometryDialogButtons.Cancel;

        /// <summary>
        /// For geometryType "meshes" the message names meshes twice and the buttons read "Select
        /// meshes" and "Cancel". With showContinue false, this dialog offers no way to go on with
        /// the sync.
        /// </summary>
        public static SelectGeometryDialog ForGeometryType(string geometryType)
        {
            var message =
                $"You have {geometryType} in some of your Zensavo layers.\nCurrently Zensavo has no support for {geometryType} and cannot sync. \nWhat would you like to do?";
            var selectLabel = $"Select {geometryType}";
            return new SelectGeometryDialog(message, selectLabel: selectLabel, showContinue: false, width: 400, height: 185);
        }

        public SelectGeometryDialog(string message,
            string selectLabel = "Select Geometry",
            bool showContinue = true,
            string title = null,
            int width = 400,
            int height = 185)
        {
            Size = new Size(width, height);
            if (title != null) Title = title;
            KeyUp += OnKeyPressed;
            var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };
            layout.Add(new Label { Text = message, TextAlignment = TextAlignment.Center });
            // Buttons are added left to right in the order continue, select, cancel.
            var buttons = new List<Control>();
            if (showContinue)
                buttons.Add(MakeButton("Continue Anyway", SelectGeometryDialogButtons.Ok));
            buttons.Add(MakeButton(selectLabel, SelectGeometryDialogButtons.SelectGeometry));
            buttons.Add(MakeButton("Cancel", SelectGeometryDialogButtons.Cancel));

            layout.BeginCentered();
            layout.AddRow(buttons.ToArray());
            layout.EndCentered();
            layout.Add(null);


            Content = layout;
        }

        private Button MakeButton(string text, SelectGeometryDialogButtons result)
        {
            Button button = new ZensavoEtoButton { Text = text, Width = 80, Height = 20 };
            button.Click += (sender, e) =>
            {
                Result = result;
                Close();
            };

            return button;
        }

        private void OnKeyPressed(object sender, KeyEventArgs e)
        {
            // Enter picks the select choice even when Continue Anyway is shown.
            if (e.Key == Keys.Enter)
            {
                Result = SelectGeometryDialogButtons.SelectGeometry;
                Close();
            }

            if (e.Key == Keys.Escape)
            {
                Result = SelectGeometryDialogButtons.Cancel;
                Close();
            }
        }
    }
}

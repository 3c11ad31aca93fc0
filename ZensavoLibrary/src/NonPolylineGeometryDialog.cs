/*
 * Asks the user what to do about non-polyline geometry found in a Zensavo layer that accepts only
 * polylines. Pressing a button, or releasing G or H, stores the choice in Result and closes the
 * dialog. Result reuses the button enum from SelectGeometryDialog, so callers handle it like the
 * other geometry prompts. No title is set.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Zensavo
{
  internal class NonPolylineGeometryDialog : Dialog
  {
    /// <summary>
    /// Stays at its default value if the dialog closes without either button or shortcut.
    /// </summary>
    public SelectGeometryDialog.SelectGeometryDialogButtons Result { get; set; }

    public NonPolylineGeometryDialog()
    {
      Size = new Size(400, 185);
      KeyUp += OnKeyPressed;

      var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };

      var label = new Label
      {
        Text = "You have non Polyline geometry in one of your Zensavo layers that only supports Polylines.\nWhat would you like to do?",
        TextAlignment = TextAlignment.Center
      };
      layout.Add(label);

      var selectButton = new ZensavoEtoButton()
      {
        Text = "Select geometry",
        Width = 90,
        Height = 20
      };
      var cancelButton = new ZensavoEtoButton()
      {
        Text = "Cancel",
        Width = 80,
        Height = 20
      };
      selectButton.Click += OnSelectButtonClicked;
      cancelButton.Click += OnCancelClicked;

      layout.BeginCentered();
      layout.AddRow(selectButton, cancelButton);
      layout.EndCentered();

      Content = layout;
    }
    #region event handlers
    /// <summary>
    /// G acts like the select button and H like cancel. The KeyEventArgs is passed on as plain
    /// EventArgs, and other keys do nothing.
    /// </summary>
    private void OnKeyPressed(object sender, KeyEventArgs e)
    {
      if (e.Key == Keys.G)
        OnSelectButtonClicked(sender, e);
      if (e.Key == Keys.H)
        OnCancelClicked(sender, e);
    }
    private void OnCancelClicked(object sender, EventArgs e)
    {
      Result = SelectGeometryDialog.SelectGeometryDialogButtons.Cancel;
      Close();
    }


    /// <summary>
    /// Only records the choice and closes the dialog. Selecting the geometry is left to whoever
    /// reads Result.
    /// </summary>
    private void OnSelectButtonClicked(object sender, EventArgs e)
    {
      Result = SelectGeometryDialog.SelectGeometryDialogButtons.SelectGeometry;
      Close();
    }
    #endregion
  }
}

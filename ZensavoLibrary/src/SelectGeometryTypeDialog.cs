/*
 * Tells the user that a named geometry type in Zensavo layers cannot be synced, and asks whether
 * to select it or cancel. The geometryType string is inserted into both the label and the select
 * button text. Whatever the type, choosing select yields the same SelectGeometry result. A button
 * click, or releasing G or H, sets Result and closes the dialog.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Zensavo
{
  public class SelectGeometryTypeDialog : Dialog
  {
    public SelectGeometryDialog.SelectGeometryDialogButtons Result { get; set; }

    /// <summary>
    /// geometryType is used as given in the text, so callers supply a readable name such as a
    /// plural noun.
    /// </summary>
    public SelectGeometryTypeDialog(string geometryType)
    {
      Size = new Size(400, 185);
      KeyUp += OnKeyPressed;

      var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };

      var label = new Label
      {
        Text = $"You have {geometryType} in some of your Zensavo layers.\nCurrently Zensavo has no support for {geometryType} and cannot sync. \nWhat would you like to do?",
        TextAlignment = TextAlignment.Center
      };
      layout.Add(label);

      var selectButton = new ZensavoEtoButton()
      {
        Text = $"Select {geometryType}",
        Width = 80,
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
    /// G maps to select and H to cancel, reusing the click handlers. The key-up event is used, so
    /// each key triggers once, on release.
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
    /// Returns the same result value as the other geometry dialogs, so one caller-side check
    /// handles all of them.
    /// </summary>
    private void OnSelectButtonClicked(object sender, EventArgs e)
    {
      Result = SelectGeometryDialog.SelectGeometryDialogButtons.SelectGeometry;
      Close();
    }
    #endregion
  }
}

/*
 * Shows a modal message naming the block definitions whose geometry lies in layers both inside and
 * outside Zensavo layers, and records which of two choices the user made. The constructor builds
 * the name list, the label and two buttons. Clicking a button, or releasing G or H, sets Result
 * and closes the dialog. Callers read Result after the dialog closes; if it closes any other way,
 * Result keeps its default value.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.DocObjects;
using System.Collections.Generic;

namespace Zensavo
{
  internal class InstanceDefinitionsInMixedLayersDialog : Dialog
  {
    /// <summary>
    /// Set only by the two click handlers below, just before Close.
    /// </summary>
    public SelectGeometryDialog.SelectGeometryDialogButtons Result { get; set; }

    public InstanceDefinitionsInMixedLayersDialog(List<InstanceDefinition> illegalDefinitions)
    {
      Size = new Size(500, 325);
      Title = "Block Definition outside Zensavo layers";
      KeyUp += OnKeyPressed;

      var layout = new DynamicLayout { Size = new Size(240, -1), DefaultSpacing = new Size(40, 20), DefaultPadding = new Padding(10) };
      // Builds a comma-separated name list that is capped at about 200 characters so the label
      // stays readable.
      var definitionList = "";
      foreach (var definition in illegalDefinitions)
      {
        // The length is checked before each name is added, so the last name added can push the
        // text past 200 characters. Only the next iteration then appends "and more" and stops.
        if (definitionList.Length > 200)
        {
          definitionList += "and more";
          break;
        }
        definitionList += $"{definition.Name}, ";
      }
      // Removes the trailing ", " left by the last name. After a break the text ends in "and
      // more", so nothing is trimmed. An empty list gives an empty string.
      definitionList = definitionList.TrimEnd(' ', ',');
      var label = new Label
      {
        Text = $"The BlockDefinitions {definitionList} Have geometries in Layers that are both inside and outside of Zensavo layers.\nThe geometry in the layers needs to be completly in Zensavo layers if you want to Sync it to the web\nWhat would you like to do?",
        TextAlignment = TextAlignment.Center
      };

      layout.Add(label);

      var selectButton = new ZensavoEtoButton()
      {
        Text = "Select geometry",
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
    /// Key shortcuts reuse the click handlers. The two checks are independent, and any other key is
    /// ignored.
    /// </summary>
    private void OnKeyPressed(object sender, KeyEventArgs e)
    {
      if (e.Key == Keys.G)
        OnSelectButtonClicked(sender, e);
      if (e.Key == Keys.H)
        OnCancelClicked(sender, e);
    }
    private void OnCancelClicked(object sender, System.EventArgs e)
    {
      Result = SelectGeometryDialog.SelectGeometryDialogButtons.Cancel;
      Close();
    }


    private void OnSelectButtonClicked(object sender, System.EventArgs e)
    {
      Result = SelectGeometryDialog.SelectGeometryDialogButtons.SelectGeometry;
      Close();
    }
    #endregion
  }
}

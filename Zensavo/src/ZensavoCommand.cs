namespace Zensavo
{
    /// <summary>
    /// Command whose only effect is opening the Zensavo side panel; it always reports success.
    /// </summary>
    public class ZensavoCommand : Rhino.Commands.Command
    {
        public override string EnglishName => "Zensavo";

        private void OpenPanel()
        {
            Rhino.UI.Panels.OpenPanel(ZensavoPanel.PanelId);
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            OpenPanel();

            return Rhino.Commands.Result.Success;
        }
    }
}

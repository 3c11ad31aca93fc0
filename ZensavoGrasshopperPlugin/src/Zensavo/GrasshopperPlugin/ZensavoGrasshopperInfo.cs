/*
 * Grasshopper reads these overrides to describe the plug-in: a fixed name, author, contact and
 * description, an icon taken from this assembly's embedded resources, and a version read from the
 * assembly itself.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace Zensavo.GrasshopperPlugin
{
    /// <summary>
    /// How the plug-in describes itself to Grasshopper when the assembly is loaded.
    /// </summary>
    public class ZensavoGrasshopperInfo : GH_AssemblyInfo
    {
        public override string Name => "Zensavo";

        public override Bitmap Icon => GrasshopperHelper.GetEmbeddedResource("Zensavo.EmbeddedResources.zensavo.png");

        public override string Description => "Reads the variant loaded in the Zensavo panel into Grasshopper, uploads edits back to it, and works with the object and plan libraries.";

        /// <summary>
        /// Grasshopper tells plug-in assemblies apart by this Guid, so it has to stay the same from
        /// build to build.
        /// </summary>
        public override Guid Id => new Guid("5C0B7E1D-3A2F-4D6B-9E8C-71F4A2D9B630");

        public override string AuthorName => "Zensavo";

        public override string AuthorContact => "https://platform.example";

        /// <summary>
        /// This comes from the assembly's version attribute, so it changes with the build and not
        /// with any text in this class.
        /// </summary>
        public override string Version => typeof(ZensavoGrasshopperInfo).Assembly.GetName().Version.ToString();
    }
}

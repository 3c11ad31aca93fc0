using EvnoLio;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Zensavo
{
    public static class BalconyHelper
    {
        public const string UndefinedName = "Undefined";

        /// <summary>
        /// Resolves a balcony's display name to the Zensavo ID expected by the API.
        /// An empty/whitespace <paramref name="displayName"/> returns true with a null id (no custom type).
        /// Returns false if no Space/Program type in the project matches the name (case-insensitive).
        /// </summary>
        public static bool TrySpaceTypeIdByName(Project project, string displayName, out string id)
        {
            return TryIdByName(project?.SpaceTypes, displayName, st => st.DisplayName, st => st.Id, out id);
        }

        public static bool TryProgramIdByName(Project project, string displayName, out string id)
        {
            return TryIdByName(project?.Programs, displayName, p => p.DisplayName, p => p.Id, out id);
        }

        /// <summary>
        /// An empty or whitespace name counts as success with a null id, while a null list counts
        /// as failure. The match is trimmed and case-insensitive, and the first match wins when
        /// names are duplicated.
        /// </summary>
        private static bool TryIdByName<T>(List<T> items, string displayName, System.Func<T, string> getName, System.Func<T, string> getId, out string id) where T : class
        {
            id = null;
            if (string.IsNullOrWhiteSpace(displayName)) return true;
            if (items == null) return false;

            var wanted = displayName.Trim().ToLowerInvariant();
            var match = items.FirstOrDefault(item => (getName(item) ?? "").Trim().ToLowerInvariant() == wanted);
            if (match == null) return false;

            id = getId(match);
            return true;
        }

        /// <summary>
        /// The display name of the project's space type with this synced ID, or UndefinedName if the
        /// type isn't in the project. Only usable for balconies already pushed (have a Zensavo id).
        /// </summary>
        public static string SpaceTypeName(Project project, string spaceTypeId)
        {
            var st = FindSpaceType(project, spaceTypeId);
            return st == null ? UndefinedName : NameOf(st.DisplayName, spaceTypeId);
        }

        /// <summary>
        /// The display name of the project's program with this synced ID, or UndefinedName if the
        /// program isn't in the project. Only usable for balconies already pushed (have a Zensavo id).
        /// </summary>
        public static string ProgramName(Project project, string programId)
        {
            var p = FindProgram(project, programId);
            return p == null ? UndefinedName : NameOf(p.DisplayName, programId);
        }

        /// <summary>
        /// Prefers the space type over the program. When neither id resolves, the result is
        /// "Undefined" in the default balcony colour.
        /// </summary>
        public static void Describe(Project project, string spaceTypeId, string programId, out string name, out Color color)
        {
            var st = FindSpaceType(project, spaceTypeId);
            if (st != null)
            {
                name = NameOf(st.DisplayName, spaceTypeId);
                color = ToColor(st.Color);
                return;
            }
            var p = FindProgram(project, programId);
            if (p != null)
            {
                name = NameOf(p.DisplayName, programId);
                color = ToColor(p.Color);
                return;
            }
            name = UndefinedName;
            color = LayerHelper.balconiesDisplayColor;
        }

        private static SpaceType FindSpaceType(Project project, string id)
        {
            // A null or empty id never matches, even when a type in the project has an empty Id.
            return string.IsNullOrEmpty(id) ? null : project?.SpaceTypes?.Find(st => st.Id == id);
        }

        private static Program FindProgram(Project project, string id)
        {
            return string.IsNullOrEmpty(id) ? null : project?.Programs?.Find(p => p.Id == id);
        }

        private static string NameOf(string displayName, string id)
        {
            // Falls back to the id, so a type with a blank name still shows something.
            return string.IsNullOrWhiteSpace(displayName) ? id : displayName;
        }

        private static Color ToColor(string zensavoColor)
        {
            // A blank colour falls back to the default balcony colour rather than being parsed.
            return string.IsNullOrWhiteSpace(zensavoColor) ? LayerHelper.balconiesDisplayColor : GeometryHelper.FromZensavoColor(zensavoColor);
        }
    }
}

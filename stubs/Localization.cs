// Stand-in for the engine's localization package: the localized string type of
// Level.NarrativeNameLocalized, looked up in its table for the selected locale.
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public class LocalizedString
    {
        public static string SelectedLocale { get; set; } = "en";
        /// <summary>This entry's table: locale code to text.</summary>
        public Dictionary<string, string> Table { get; } = new Dictionary<string, string>();

        public string GetLocalizedString(params object[] arguments)
        {
            if (!Table.TryGetValue(SelectedLocale, out var text))
                throw new KeyNotFoundException("No '" + SelectedLocale + "' entry in the string table.");
            return arguments == null ? text : string.Format(text, arguments);
        }
    }
}

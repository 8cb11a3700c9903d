/*
 * Builds and checks the names used in per-mount configuration: the section name for a prefab,
 * whether a name may stand in one, a name list read from a delimited string, and the plain prefab
 * name of a game object. NameOf strips a clone suffix, and IsValidName then tests a name.
 * ParseList runs every list item through IsValidName, whereas SectionOf joins a trimmed name to
 * SectionPrefix without validating it.
 */
using System;
using System.Collections.Generic;

namespace WelbeTec.Features.Riding.Domain
{
    
    internal static class MountOverrideKeys
    {
        /// <summary>
        /// The prefix plus the trimmed prefab name forms the section name, so "Wolf" becomes "Mount
        /// - Wolf".
        /// </summary>
        internal const string SectionPrefix = "Mount - ";

        /// <summary>
        /// Checked against the trimmed length, so an 80-character name passes and an 81-character
        /// one fails.
        /// </summary>
        internal const int MaxNameLength = 80;

        internal const string DisableAllKey = "Disable All";
        internal const string ControlsKey   = "Disable Custom Controls";
        internal const string JumpKey       = "Disable Mount Jump";
        internal const string AttackKey     = "Disable Mount Attack";
        internal const string SprintKey     = "Disable Mount Sprint";

        /// <summary>
        /// A space is not in this set; IsValidName tests for it separately.
        /// </summary>
        private static readonly char[] Forbidden = { '[', ']', '=', ',', ';', '\n', '\r', '\t', '\\' };

        private static readonly char[] CsvDelimiters = { ',', ';' };

        /// <summary>
        /// The configuration section of a prefab, the "[Mount - Troll]" of a
        /// row -- the name trimmed, then joined to the prefix.
        /// </summary>
        internal static string SectionOf(string prefab)
        {
            // A null prefab is treated as an empty name, and nothing is validated here.
            string result = SectionPrefix + (prefab ?? string.Empty).Trim();

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(MountOverrideKeys)}.{nameof(SectionOf)}", 2d, $"{nameof(MountOverrideKeys)}.{nameof(SectionOf)}({nameof(prefab)}={prefab}): returns {result}");

            return result;
        }

        /// <summary>
        /// Whether a prefab name fits the section grammar: not empty, not too
        /// long, and free of brackets, separators, line breaks, tabs,
        /// backslashes and spaces. Clone suffixes must be stripped first.
        /// </summary>
        internal static bool IsValidName(string name)
        {
            string trimmed = name == null ? string.Empty : name.Trim();

            // Trimming first allows surrounding spaces but rejects an inner one, so " Wolf "
            // passes while "Lox Boss" fails.
            bool valid = trimmed.Length > 0 && trimmed.Length <= MaxNameLength
                      && trimmed.IndexOfAny(Forbidden) < 0 && trimmed.IndexOf(' ') < 0;

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(MountOverrideKeys)}.{nameof(IsValidName)}", 2d, $"{nameof(MountOverrideKeys)}.{nameof(IsValidName)}: returns {valid} for '{trimmed}'");  

            return valid;
        }

        /// <summary>
        /// The names of a comma separated list, valid entries only, trimmed,
        /// duplicates dropped
        /// </summary>
        internal static List<string> ParseList(string csv)
        {
            List<string> names = new();
            // Case-insensitive, so the first spelling of a name is kept and later ones in another
            // case are dropped.
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(csv))
                foreach (string item in csv.Split(CsvDelimiters, StringSplitOptions.RemoveEmptyEntries))
                {
                    string name = item.Trim();
                    if (IsValidName(name) && seen.Add(name))
                        names.Add(name);
                }

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(MountOverrideKeys)}.{nameof(ParseList)}", 2d, $"{nameof(MountOverrideKeys)}.{nameof(ParseList)}({nameof(csv)}={csv}): returns {names.Count} name(s)");

            return names;
        }

        private const string CloneSuffix = "(Clone)";

        
        /// <summary>
        /// The plain prefab name of a prefab or instance game object: surrounding
        /// spaces and one "(Clone)" suffix dropped.
        /// </summary>
        internal static string NameOf(string objectName)
        {
            string name = (objectName ?? string.Empty).Trim();

            // Case-sensitive, and it removes only one suffix: "Wolf (Clone)" becomes "Wolf", while
            // "Wolf(Clone)(Clone)" becomes "Wolf(Clone)". An empty char array makes TrimEnd strip
            // whitespace.
            if (name.EndsWith(CloneSuffix, StringComparison.Ordinal))
                name = name.Substring(0, name.Length - CloneSuffix.Length).TrimEnd(Array.Empty<char>());

            if (Core.RuleLog.IsOn()) Core.RuleLog.Every($"{nameof(MountOverrideKeys)}.{nameof(NameOf)}", 2d, $"{nameof(MountOverrideKeys)}.{nameof(NameOf)}({nameof(objectName)}={objectName}): returns {name}");

            return name;
        }
    }
}

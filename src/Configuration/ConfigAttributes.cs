/*
 * Builds BepInEx ConfigDescriptions for BepInEx configuration entries. Each carries a
 * ConfigurationManagerAttributes object whose Order is 1000 or -1000, so the Configuration Manager
 * sorts that row first or last. Both builders log through ModLog, but only when RuleLog reports
 * logging on.
 */
using BepInEx.Configuration;

namespace WelbeTec.Configuration
{
    // Read by the Configuration Manager to sort its rows: a higher Order
    // is shown first.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so an attribute object can leave the order unset.
        /// </summary>
        public int? Order;
    }

    internal static class ConfigOrder
    {
        // A description whose row is shown first in the Configuration
        // Manager window.
        internal static ConfigDescription First(string description)
        {
            // The second argument is null, so the description has no acceptable-value list.
            ConfigDescription value = new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { Order = FirstOrder });
            if (Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.First: returns a description with order " + FirstOrder + " (" + Core.RuleLog.Shown(description) + ")");
            return value;
        }

        // A description whose row is shown last in the Configuration
        // Manager window.
        internal static ConfigDescription Last(string description)
        {
            ConfigDescription value = new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { Order = LastOrder });
            if (Core.RuleLog.IsOn()) KydlCore.Common.ModLog.Verbose("ConfigOrder.Last: returns a description with order " + LastOrder + " (" + Core.RuleLog.Shown(description) + ")");
            return value;
        }

        /// <summary>
        /// A row with any Order between these two values sorts between the first and last rows.
        /// </summary>
        internal const int FirstOrder = 1000;
        internal const int LastOrder = -1000;
    }
}

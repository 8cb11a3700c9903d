using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using WelbeTec.Configuration;

namespace WelbeTec.Presentation.Hub.Registration
{
    /// <summary>
    /// The mod's single hub page: the mod title and one settings tab listing the config entries.
    /// </summary>
    internal static class HubTabs
    {
        /// <summary>The one tab, the configured settings.</summary>
        internal const string SettingsId = "settings";

        private const int SettingsOrder = 100;

        /// <summary>Register the title and the settings tab; returns true when the tab was added.</summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.WelbeTec", "WelbeTec", null);
            // The entries are passed as a callback, so they are read when the hub calls it rather
            // than frozen at registration.
            KyTab tab = KyHub.AddTab("com.velvemex.WelbeTec", SettingsId, Loc.T("welbetec_tab_settings"),
                () => KyHub.ConfigEntries(config), SettingsOrder);
            ModLog.Verbose("HubTabs: title + settings tab " + (tab != null ? "registered" : "FAILED"));
            return tab != null;
        }

        /// <summary>
        /// Remove the settings tab; returns true when the hub no longer has it.
        /// </summary>
        internal static bool UnregisterModPage()
        {
            bool removed = KyHub.RemoveTab("com.velvemex.WelbeTec", SettingsId);
            // Success is judged by the tab being absent afterwards, so a tab that was never
            // registered still returns true.
            bool gone = !KyHub.HasTab("com.velvemex.WelbeTec", SettingsId);
            ModLog.Verbose("HubTabs: tab '" + SettingsId + "' " + (removed ? "removed" : "was not registered")
                + (gone ? string.Empty : " - STILL THERE"));
            return gone;
        }
    }
}

/*
 * Puts this mod's page in the shared hub: a title and one settings tab under the mod id string.
 * The tab's contents are built from the given ConfigFile by a callback when the hub calls it.
 * UnregisterModPage removes that tab and checks that it is gone.
 */
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;

namespace WelbeTec.Presentation.Hub.Registration
{
    /// <summary>
    /// Registers WelbeTec' page with the Ky Hub dropdown: a title and the settings form.
    /// </summary>
    internal static class HubTabs
    {
        /// <summary>
        /// The only tab: the configuration entries, which is all this mod offers on its page.
        /// </summary>
        internal const string SettingsId = "settings";

        /// <summary>
        /// Passed to AddTab as the tab's order value.
        /// </summary>
        private const int SettingsOrder = 100;

        /// <summary>
        /// Adds the title, without an icon, and the settings tab. Returns true if the
        /// settings tab was registered.
        /// </summary>
        internal static bool RegisterModPage(ConfigFile config)
        {
            KyHub.SetModTitle("com.velvemex.WelbeTec", "WelbeTec", null);
            KyTab settings = KyHub.AddTab("com.velvemex.WelbeTec", SettingsId, Loc.T("welbetec_tab_settings"),
                () => KyHub.ConfigEntries(config), SettingsOrder);
            ModLog.Verbose($"HubTabs: title + settings tab {(settings != null ? "registered" : "FAILED")}");
            return settings != null;
        }

        /// <summary>
        /// Removes the settings tab again. Returns true if the tab is gone afterwards.
        /// </summary>
        internal static bool UnregisterModPage()
        {
            bool removed = KyHub.RemoveTab("com.velvemex.WelbeTec", SettingsId);
            // Whether the tab is gone is checked separately, so removing a tab that was never
            // there still returns true.
            bool gone = !KyHub.HasTab("com.velvemex.WelbeTec", SettingsId);
            string how = removed ? "removed" : "was not registered";
            ModLog.Verbose($"HubTabs: tab '{SettingsId}' {how}{(gone ? string.Empty : " - STILL THERE")}");
            return gone;
        }
    }
}

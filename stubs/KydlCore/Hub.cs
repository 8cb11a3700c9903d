// Stand-in for KydlCore's shared hub: keeps each mod's title and tabs by mod id, and builds a
// settings form from a ConfigFile's entries. The real hub draws them in its window; nothing is drawn here.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine.UIElements;

namespace KydlCore.Features.Hub.Contracts
{
    /// <summary>One tab of a mod's page; its content is built when the hub shows it.</summary>
    public sealed class KyTab
    {
        internal KyTab(string modId, string id, string title, Func<VisualElement> build, int order)
        {
            ModId = modId; Id = id; Title = title; Build = build; Order = order;
        }

        public string ModId { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public Func<VisualElement> Build { get; }
    }

    public static class KyHub
    {
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        private static readonly Dictionary<string, List<KyTab>> Tabs = new Dictionary<string, List<KyTab>>();

        public static void SetModTitle(string modId, string title, object icon)
        {
            Titles[modId] = title;
        }

        public static string TitleOf(string modId) { return Titles.TryGetValue(modId, out string t) ? t : null; }

        /// <summary>The mod's tabs in their order.</summary>
        public static IReadOnlyList<KyTab> TabsOf(string modId)
        {
            return Tabs.TryGetValue(modId, out List<KyTab> list) ? list.OrderBy(t => t.Order).ToList() : new List<KyTab>();
        }

        /// <summary>Adds or replaces the tab with this id.</summary>
        public static KyTab AddTab(string modId, string tabId, string title, Func<VisualElement> build, int order)
        {
            if (!Tabs.TryGetValue(modId, out List<KyTab> list)) Tabs[modId] = list = new List<KyTab>();
            list.RemoveAll(t => t.Id == tabId);
            var tab = new KyTab(modId, tabId, title, build, order);
            list.Add(tab);
            return tab;
        }

        public static bool HasTab(string modId, string tabId)
        {
            return Tabs.TryGetValue(modId, out List<KyTab> list) && list.Exists(t => t.Id == tabId);
        }

        public static bool RemoveTab(string modId, string tabId)
        {
            return Tabs.TryGetValue(modId, out List<KyTab> list) && list.RemoveAll(t => t.Id == tabId) > 0;
        }

        /// <summary>
        /// The settings form: one row per entry, by section, rows with a higher Order (the
        /// Configuration Manager's attribute) first. Each row is named by its key and shows
        /// "Key: value".
        /// </summary>
        public static VisualElement ConfigEntries(ConfigFile config)
        {
            var form = new VisualElement { name = "config" };
            foreach (var section in config.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
            {
                var box = new VisualElement { name = section.Key };
                box.Add(new Label(section.Key));
                foreach (ConfigEntryBase entry in section.OrderByDescending(OrderOf))
                {
                    box.Add(new Label(entry.Definition.Key + ": " + entry.BoxedValue) { name = entry.Definition.Key });
                }
                form.Add(box);
            }
            return form;
        }

        private static int OrderOf(ConfigEntryBase entry)
        {
            foreach (object tag in entry.Description?.Tags ?? Array.Empty<object>())
            {
                object order = tag?.GetType().GetField("Order")?.GetValue(tag);
                if (order is int n) return n;
            }
            return 0;
        }
    }
}

// Loads KydlCore and WelbeTec as BepInEx's chainloader would, starts the game world, prints the
// mod's hub page and then carries out the steps given on the command line, with game frames
// between them:
//   WelbeTec.<hook> [args]   a test hook, as KydlCore's test runner sends it
//   wait <seconds>           lets game frames pass
//   press <Key> / release <Key>
//   set <Section>/<Key>=<value>   changes a setting, as the config manager would
//   peer <id>                another client on this machine, whose player stands beside ours and
//                            who prints the mod's routed RPCs it receives
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using KydlCore.Common;
using KydlCore.Features.Hub.Contracts;
using UnityEngine;
using UnityEngine.UIElements;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;

internal static class Program
{
    private const float FramesBetweenSteps = 0.1f;

    private static int Main(string[] args)
    {
        Paths.GameRootPath = Environment.CurrentDirectory;
        Chainloader.Load(typeof(KydlCore.CorePlugin));
        var mod = Chainloader.Load(typeof(WelbeTec.Bootstrap.Plugin));
        new GameObject("_GameMain").AddComponent<Game>();
        Frames.Step();
        PrintHubPage("com.velvemex.WelbeTec");
        foreach (string step in args)
        {
            Console.WriteLine("> " + step);
            Console.WriteLine("< " + Run(step, mod.Config));
            Frames.RunSeconds(FramesBetweenSteps);
        }
        Chainloader.UnloadAll();
        return 0;
    }

    private static string Run(string step, ConfigFile config)
    {
        string[] words = step.Split(' ', 2);
        string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
        switch (words[0])
        {
            case "wait":
                Frames.RunSeconds(float.Parse(rest, CultureInfo.InvariantCulture));
                return "t=" + Time.time.ToString("0.00", CultureInfo.InvariantCulture) + " s";
            case "press":
                Input.Press(Enum.Parse<KeyCode>(rest));
                return "held " + rest;
            case "release":
                Input.Release(Enum.Parse<KeyCode>(rest));
                return "released " + rest;
            case "set":
                string[] kv = rest.Split('=', 2);
                string[] name = kv[0].Split('/', 2);
                ConfigEntryBase entry = config[new ConfigDefinition(name[0], name[1])];
                entry.SetSerializedValue(kv[1]);
                return entry.Definition + " = " + entry.GetSerializedValue();
            case "peer":
                return AddPeer(long.Parse(rest, CultureInfo.InvariantCulture));
            default:
                return TestBridge.Call(step);
        }
    }

    private static string AddPeer(long id)
    {
        ZRoutedRpc peer = Game.AddPeer(id, Player.m_localPlayer.transform.position + new Vector3(3f, 0f, 0f));
        peer.Register<ZDOID, bool, int>(BackwardWalkSync.Rpc, (sender, mount, back, style) =>
            Console.WriteLine("peer " + id + " received " + BackwardWalkSync.Rpc + " from " + sender + ": mount " + mount + " back " + back + " style " + (BackwardAnimation)style));
        peer.Register<ZDOID>(JumpSync.Rpc, (sender, mount) =>
            Console.WriteLine("peer " + id + " received " + JumpSync.Rpc + " from " + sender + ": mount " + mount));
        return "peer " + id + " joined";
    }

    private static void PrintHubPage(string modId)
    {
        Console.WriteLine("== hub page: " + KyHub.TitleOf(modId));
        foreach (KyTab tab in KyHub.TabsOf(modId))
        {
            Console.WriteLine("-- tab " + tab.Id + " (" + tab.Title + ")");
            foreach (VisualElement section in tab.Build().Children())
            {
                foreach (Label row in section.Children().OfType<Label>()) Console.WriteLine((row.name.Length > 0 ? "   " : " [") + row.text + (row.name.Length > 0 ? "" : "]"));
            }
        }
    }
}

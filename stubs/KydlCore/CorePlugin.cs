// Stand-in for the maker's core mod KydlCore: the BepInEx plugin that the mods depend on.
// The real one ships the hub window, the log and the test lab; this one keeps only what WelbeTec calls.
using BepInEx;

namespace KydlCore
{
    [BepInPlugin(Id, "KydlCore", "1.0.0")]
    public sealed class CorePlugin : BaseUnityPlugin
    {
        public const string Id = "com.velvemex.KydlCore";
    }
}

using HarmonyLib;
using KydlCore.Common;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Registers the mount's action and sync RPCs and applies a saved back-step mode to a mount
    /// when its saddle wakes.
    /// </summary>
    [HarmonyPatch(typeof(Sadle), "Awake")]
    internal static class SadleAwakePatch
    {
        private static void Postfix(Character ___m_character, ZNetView ___m_nview)
        {
            // RPCs are registered before the saved state is applied, so a loaded mount steps back
            // as saved and can already receive updates.
            MountActions.Register(___m_nview, ___m_character);
            BackwardWalkSync.Register();
            JumpSync.Register();
            BackwardWalkSync.ApplyFromZdo(___m_character);
            ModLog.Every("SadleAwakePatch", 10.0, "SadleAwakePatch: saddle of " + (___m_character != null ? ___m_character.m_name : "<none>") + " loaded");
        }
    }
}

using HarmonyLib;
using KydlCore.Common;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// Jump, attack, secondary attack and dodge presses of the local riding player are handed to
    /// the mount as the rules decide; a taken press is cleared before the player sees it, and a
    /// taken attack also clears its hold flag.
    ///
    /// Nothing is taken while the riding feature is not running.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class PlayerSetControlsPatch
    {
        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
        {
            // The cheap press check comes first, so the saddle lookup runs only on frames with a
            // press; other players and non-saddle controllers pass untouched.
            if ((jump || attack || secondaryAttack || dodge)
                && RidingFeature.Running != null && __instance == Player.m_localPlayer
                && __instance.GetDoodadController() is Sadle saddle)
            {
                if (ModLog.IsDue("PlayerSetControlsPatch.press", 5.0))
                    ModLog.Verbose(string.Format("PlayerSetControlsPatch: press while riding {0} (jump {1}, attack {2}, secondary {3}, dodge {4})",
                        saddle.name, jump, attack, secondaryAttack, dodge));
                Take(saddle, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref jump, ref dodge);
            }
        }

        /// <summary>Clears the presses the rules take and requests the mount's action.</summary>
        private static void Take(Sadle saddle, ref bool attack, ref bool attackHold, ref bool secondaryAttack,
            ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
        {
            // Switches are read on every press, so a settings change applies from the next press.
            MountSwitches on = new MountSwitches(RidingFeature.JumpOn, RidingFeature.AttackOn, RidingFeature.SteeringOn);
            MountActionDecision verdict = MountActionRules.Decide(new MountActionInput(jump, attack, secondaryAttack, dodge, on));
            if (verdict.TakeJump) jump = false;
            // The hold flag is cleared with the press so the player sees neither.
            if (verdict.TakeAttack) { attack = false; attackHold = false; }
            if (verdict.TakeSecondary) { secondaryAttack = false; secondaryAttackHold = false; }
            if (verdict.TakeDodge) { dodge = false; }
            // Sent after the presses are cleared, whatever action the verdict holds.
            bool requested = MountActions.Request(MountOf(saddle), ViewOf(saddle), verdict.Action);
            ModLog.Verbose(string.Format("PlayerSetControlsPatch: {0} -> requested {1}, presses left for the game: jump {2}, attack {3}, secondary {4}, dodge {5}",
                verdict, requested, jump, attack, secondaryAttack, dodge));
        }

        /// <summary>
        /// Field refs read Sadle's private fields directly on each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, Character> MountOf = AccessTools.FieldRefAccess<Sadle, Character>("m_character");
        private static readonly AccessTools.FieldRef<Sadle, ZNetView> ViewOf = AccessTools.FieldRefAccess<Sadle, ZNetView>("m_nview");
    }
}

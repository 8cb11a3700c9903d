/*
 * Prefix on Player.SetControls that edits the press flags by ref before the game's method runs.
 * For the local player, while RidingFeature.Running is set, a jump, attack, secondary or dodge
 * press, or a pending tertiary key, leads to Take when the doodad controller is a Sadle. Take asks
 * MountActionRules which presses the mount claims and clears those, so the game's method sees them
 * as unpressed. It then requests the chosen action from the mount through the saddle's network
 * view.
 */
using HarmonyLib;
using UnityEngine;
using WelbeTec.Features.Riding.Domain;
using WelbeTec.Features.Riding.Infrastructure;
using KydlCore.Common;

namespace WelbeTec.Integrations.Harmony
{
    /// <summary>
    /// While the riding feature runs and the local player rides a saddle, hands jump,
    /// attack, secondary attack, dodge and the tertiary key to the mount and takes the
    /// matching presses away before the game sees them.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    internal static class PlayerSetControlsPatch
    {
        /// <summary>
        /// Reads the controller's private mount from the saddle.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, Character> MountOf =
            AccessTools.FieldRefAccess<Sadle, Character>("m_character");

        /// <summary>
        /// Reads the saddle's network view off the controller.
        /// </summary>
        private static readonly AccessTools.FieldRef<Sadle, ZNetView> ViewOf =
            AccessTools.FieldRefAccess<Sadle, ZNetView>("m_nview");

        private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool jump, ref bool dodge)
        {
            bool active = RidingFeature.Running != null && __instance == Player.m_localPlayer;
            bool pressed = jump | attack | secondaryAttack;
            // Dodge and a pending tertiary key also open the branch, so the tertiary key is
            // handled even when nothing else is pressed.
            bool switched = dodge || TertiaryKey.Pending;
            if (active && (pressed || switched))
            {
                // Any other controller, or none, leaves every press to the game.
                if (__instance.GetDoodadController() is Sadle saddle)
                {
                    // The tertiary key is taken only inside the saddle branch.
                    bool tertiary = TertiaryKey.Take();
                    // IsDue with 5.0 gates this message, so frequent presses do not fill the log.
                    if (ModLog.IsDue("PlayerSetControlsPatch.press", 5.0))
                    {
                        ModLog.Verbose($"PlayerSetControlsPatch: press while riding {saddle.name} "
                            + $"(jump {jump}, attack {attack}, secondary {secondaryAttack}, "
                            + $"dodge {dodge}, tertiary {tertiary})");
                    }

                    Take(saddle, ref attack, ref attackHold,
                        ref secondaryAttack, ref secondaryAttackHold,
                        ref jump, ref dodge, tertiary);
                }
            }
        }

        /// <summary>
        /// Lets <see cref="MountActionRules"/> decide which presses the mount takes, clears
        /// those presses for the game, and requests the decided action from the mount.
        /// </summary>
        private static void Take(Sadle saddle, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool jump, ref bool dodge, bool tertiary)
        {
            // The mount comes from the saddle's private field. Its per-mount jump, attack and
            // steering switches, plus the attack style, feed the decision.
            Character mount = MountOf(saddle);
            MountSwitches switches = new MountSwitches(
                RidingFeature.JumpOnFor(mount), RidingFeature.AttackOnFor(mount),
                RidingFeature.SteeringOnFor(mount),
                RidingFeature.AttackStyle);
            MountActionDecision decision = MountActionRules.Decide(
                new MountActionInput(jump, attack, secondaryAttack, dodge, switches, tertiary));
            if (decision.TakeJump)
            {
                jump = false;
            }
            // The hold flags are cleared together with the presses, so a held attack or secondary
            // does not carry on in the game.
            if (decision.TakeAttack)
            {
                attack = false;
                attackHold = false;
            }
            if (decision.TakeSecondary)
            {
                secondaryAttack = false;
                secondaryAttackHold = false;
            }
            if (decision.TakeDodge)
            {
                dodge = false;
            }
            // The decided action is requested whatever was taken, and the log shows which presses
            // still reach the game.
            bool played = MountActions.Request(mount, ViewOf(saddle), decision.Action);
            ModLog.Verbose($"PlayerSetControlsPatch: {decision} -> requested {played}, "
                + $"presses left for the game: jump {jump}, attack {attack}, "
                + $"secondary {secondaryAttack}, dodge {dodge}");
        }
    }
}

/*
 * Turns the configured "Tertiary Attack Key" into a one-shot flag. Poll reads the key, and while
 * the key is active and the local player rides a saddle it sets Pending, which Take later returns
 * and clears. The key's held state in Unity's input and in the game's ZInput is kept across calls
 * in two static fields, so a press is found as a change to held as well as by the inputs' own
 * key-down reads. Poll keeps that state current outside a ride and clears Pending there.
 * RememberTestPress sets the same flag without any key.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using KydlCore.Common;
using UnityEngine;
using WelbeTec.Configuration;
using WelbeTec.Features.Riding.Domain;
using BepKeyboardShortcut = BepInEx.Configuration.KeyboardShortcut;
using GameZInput = ZInput;
using KeyCode = UnityEngine.KeyCode;

namespace WelbeTec.Features.Riding.Infrastructure
{
    /// <summary>
    /// The configurable "Tertiary Attack Key": polls the configured shortcut
    /// and remembers a press until a control frame takes it.
    /// </summary>
    internal static class TertiaryKey
    {
        /// <summary>
        /// Whether the key was held with its modifiers in Unity's input at the
        /// last read.
        /// </summary>
        private static bool _heldRaw;

        /// <summary>
        /// Whether the key was held with its modifiers in the game's input at
        /// the last read.
        /// </summary>
        private static bool _heldGame;

        /// <summary>
        /// Whether the configured key went down since the last take; cleared by
        /// <see cref="Take"/>, or by a poll while the local player does not
        /// ride a saddle.
        /// </summary>
        internal static bool Pending { get; private set; }

        /// <summary>
        /// Remembers a press of the key while the key is active and the local
        /// player rides a saddle; otherwise drops any remembered press.
        /// Operand: RidingFeature.TertiaryKeyActive,
        /// ModSettings.TertiaryAttackKey, Player.GetDoodadController.
        /// </summary>
        internal static bool Poll()
        {
            // These three checks decide "own ride": the key active per RidingFeature, a local
            // player present, and a Sadle as its doodad controller; RememberTestPress repeats
            // them.
            bool own = RidingFeature.TertiaryKeyActive
                && Player.m_localPlayer != null
                && Player.m_localPlayer.GetDoodadController() is Sadle;
            // The key is read on every poll so the held state stays current;
            // outside the own ride the read only tracks it.
            string presser = null;
            // With track set to !own, KeyDown still updates the held state outside a ride but
            // reports no press. A key already held when the ride starts therefore gives no false
            // change-to-held on the first own poll.
            bool down = ModSettings.TertiaryAttackKey != null
                && KeyDown(ModSettings.TertiaryAttackKey.Value, track: !own,
                    out presser);
            // This only sets Pending, never clears it, so a press stays remembered across polls
            // until Take or a non-own poll; the else branch below only logs, using the shortcut's
            // own IsDown.
            if (own && down)
            {
                Pending = true;
                ModLog.Verbose("TertiaryKey.Poll: key " + ModSettings.TertiaryAttackKey.Value.MainKey
                    + " went down (" + presser + "), press remembered for"
                    + " the next control frame");
            }
            else if (!own && ModSettings.TertiaryAttackKey != null && RidingFeature.AttackOn
                     && ModSettings.TertiaryAttackKey.Value.IsDown())
            {
                // The key went down but no press is remembered: print which
                // condition blocks it.
                ModLog.Verbose("TertiaryKey.Poll: key " + ModSettings.TertiaryAttackKey.Value.MainKey
                    + " went down but is ignored (own-keys style " + (RidingFeature.AttackStyle == MountAttackStyle.OwnKeys)
                    + ", local player " + (Player.m_localPlayer != null)
                    + ", controller " + Player.m_localPlayer?.GetDoodadController() + ")");
            }
            if (!own)
            {
                // Outside the own ride a pending press must not wait for a
                // later ride.
                Pending = false;
            }
            bool remembered = Pending;
            if (ModLog.IsDue("TertiaryKey.Poll", 10d))
            {
                ModLog.Verbose("TertiaryKey.Poll: key active " + own + ", press remembered " + remembered
                    + " (one sample every 10 s)");
            }
            return remembered;
        }

        /// <summary>
        /// Whether the key went down with all its modifiers held, seen by Unity's
        /// input or the game's. The held state is updated on every call; while
        /// tracking only, the call returns false.
        /// </summary>
        /// <param name="shortcut">The configured key; an unset main key always
        /// reads false.</param>
        /// <param name="track">Whether only the held state is updated.</param>
        /// <param name="source">The inputs that saw the key go down.</param>
        /// <returns>Whether it went down this read.</returns>
        private static bool KeyDown(BepKeyboardShortcut shortcut, bool track, out string source)
        {
            // source starts empty, so the unset-key and tracking returns hand back an empty list
            // of inputs.
            source = "";
            KeyCode main = shortcut.MainKey;
            // An unset main key returns before the held fields are touched, so they keep their
            // last values.
            if (main == KeyCode.None)
            {
                ModLog.Every("TertiaryKey.KeyDown", 10d,
                    "KeyDown: returns false, key " + main + " is not set");
                return false;
            }
            // Modifiers gate all four reads: with a modifier released every read is false, and the
            // held fields drop to false too.
            bool mods = ModifiersHeld(shortcut);
            bool rawDown = mods && Input.GetKey(main);
            bool gameDown = mods && GameZInput.GetKey(main, false);
            // keyDownRaw uses the BepInEx shortcut check and keyDownGame the game's key-down; both
            // are one-frame reads, while rawDown and gameDown are held reads compared below.
            bool keyDownRaw = mods && shortcut.IsDown();
            bool keyDownGame = mods && GameZInput.GetKeyDown(main, false);
            if (rawDown != _heldRaw || gameDown != _heldGame)
            {
                ModLog.Verbose("TertiaryKey.Poll: key "
                    + main + " held: Unity input " + rawDown + ", game input " + gameDown);
            }
            // Edge example: _heldRaw was false and rawDown is now true, which gives edgeRaw true;
            // on the next read both are true and edgeRaw is false again.
            bool edgeRaw = rawDown && !_heldRaw;
            bool edgeGame = gameDown && !_heldGame;
            // The fields are written before the track return, so tracking reads still advance the
            // held state.
            _heldRaw = rawDown;
            _heldGame = gameDown;
            if (track)
            {
                ModLog.Every("TertiaryKey.KeyDown", 10d,
                    "KeyDown: returns false, no ride (track " + track + ", key " + main
                    + " held: Unity " + rawDown + ", game " + gameDown + ")");
                return false;
            }
            source = SeenBy(keyDownRaw, keyDownGame, edgeRaw, edgeGame);
            // Any of the four signals counts as a press, since the joined text is non-empty
            // exactly when at least one label was added.
            bool downNow = source.Length > 0;
            ModLog.Every("TertiaryKey.KeyDown", 10d,
                "KeyDown: returns " + downNow + " (seen by: " + source + ")");
            return downNow;
        }

        /// <summary>
        /// Whether every modifier of the key is held in Unity's input or the
        /// game's.
        /// </summary>
        private static bool ModifiersHeld(BepKeyboardShortcut shortcut)
        {
            // Enumerable.All is true on an empty set, so a shortcut without modifiers counts as
            // having them held; each modifier may be held in either input.
            bool held = shortcut.Modifiers.All(
                m => Input.GetKey(m) || GameZInput.GetKey(m, false));
            ModLog.Every("TertiaryKey.ModifiersHeld", 10d,
                "ModifiersHeld: returns " + held + " (" + shortcut + ")");
            return held;
        }

        /// <summary>
        /// The states that saw the key this read, as a readable list for the
        /// log.
        /// </summary>
        private static string SeenBy(bool rawDown, bool gameDown, bool edgeRaw,
            bool edgeGame)
        {
            List<string> seen = new List<string>();
            AddIf(seen, rawDown, "Unity key-down");
            AddIf(seen, gameDown, "game key-down");
            AddIf(seen, edgeRaw, "Unity held");
            AddIf(seen, edgeGame, "game held");
            // The labels are joined with " + " in a fixed order; with none added the result is the
            // empty string, which KeyDown reads as no press.
            string text = string.Join(" + ", seen);
            ModLog.Every("TertiaryKey.SeenBy", 10d,
                "SeenBy: returns '" + text + "' (" + seen.Count + " state(s))");
            return text;
        }

        /// <summary>
        /// Adds the given name when the condition holds.
        /// </summary>
        private static void AddIf(List<string> list, bool condition, string name)
        {
            ModLog.Every("TertiaryKey.AddIf", 10d, "AddIf: '" + name + "' seen " + condition
                + ", " + list.Count + " before");
            if (condition)
            {
                list.Add(name);
            }
        }

        /// <summary>
        /// Remembers a test press of the key when the key is active and the
        /// local player rides a saddle. Printed at Info, one line per call.
        /// </summary>
        /// <returns>Whether the press was remembered.</returns>
        internal static bool RememberTestPress()
        {
            bool own = RidingFeature.TertiaryKeyActive
                && Player.m_localPlayer != null
                && Player.m_localPlayer.GetDoodadController() is Sadle;
            // Unlike Poll, this leaves Pending as it is when the key is not active, rather than
            // clearing it.
            if (own)
            {
                Pending = true;
            }
            ModLog.Info("TertiaryKey.RememberTestPress: key active " + own
                + ", press remembered " + Pending);
            return own;
        }

        /// <summary>
        /// Returns the remembered press and clears it, so a press is never taken
        /// twice. Operand: Pending.
        /// </summary>
        internal static bool Take()
        {
            // Reading and then clearing means each press is used by at most one control frame.
            bool press = Pending;
            Pending = false;
            if (press)
            {
                ModLog.Verbose("TertiaryKey.Take: the Tertiary Attack Key press"
                    + " is used by this control frame (key " + ModSettings.TertiaryAttackKey?.Value + ")");
            }
            return press;
        }
    }
}

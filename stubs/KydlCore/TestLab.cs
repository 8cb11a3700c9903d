// Stand-in for KydlCore's test lab: the [TestHook] attribute, the runner that calls hooks by name
// with their arguments, the in-game self-test runner and the test arena.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace KydlCore.Common
{
    /// <summary>Marks a static method that the test runner may call by this name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TestHookAttribute : Attribute
    {
        public TestHookAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Finds [TestHook] methods in the loaded plugins and calls them by name.</summary>
    public static class TestBridge
    {
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Runs "name arg..." and returns the hook's answer; an unknown hook or a bad argument
        /// gives a line starting with ERROR.
        /// </summary>
        public static string Call(string commandLine)
        {
            string[] words = (commandLine ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return "ERROR: no hook named";
            MethodInfo hook = Hooks().FirstOrDefault(h => h.Key == words[0]).Value;
            if (hook == null) return "ERROR: unknown hook " + words[0];
            ParameterInfo[] parameters = hook.GetParameters();
            if (words.Length - 1 > parameters.Length) return "ERROR: " + words[0] + " takes at most " + parameters.Length + " argument(s)";
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                if (i + 1 < words.Length)
                {
                    if (!TryParse(words[i + 1], p.ParameterType, out args[i]))
                        return "ERROR: " + words[0] + ": argument " + p.Name + " is not a " + p.ParameterType.Name + ": " + words[i + 1];
                }
                else if (p.HasDefaultValue) args[i] = p.DefaultValue;
                else return "ERROR: " + words[0] + ": missing argument " + p.Name;
            }
            try
            {
                return Convert.ToString(hook.Invoke(null, args), CultureInfo.InvariantCulture);
            }
            catch (TargetInvocationException e)
            {
                ModLog.Warn("TestBridge: " + words[0] + " threw " + e.InnerException);
                return "ERROR: " + words[0] + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message;
            }
        }

        private static IEnumerable<KeyValuePair<string, MethodInfo>> Hooks()
        {
            foreach (Assembly assembly in Chainloader.PluginInfos.Values.Select(p => p.Instance.GetType().Assembly).Distinct())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(Static))
                    {
                        TestHookAttribute hook = method.GetCustomAttribute<TestHookAttribute>();
                        if (hook != null) yield return new KeyValuePair<string, MethodInfo>(hook.Name, method);
                    }
                }
            }
        }

        private static bool TryParse(string word, Type type, out object value)
        {
            value = null;
            if (type == typeof(string)) value = word;
            else if (type == typeof(double) && double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) value = d;
            else if (type == typeof(float) && float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(int) && int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) value = n;
            else if (type == typeof(bool) && bool.TryParse(word, out bool b)) value = b;
            return value != null;
        }
    }

    public static class TestLabSupport
    {
        /// <summary>
        /// Calls every static string method without parameters of the given class, one line each:
        /// "name: result"; a throwing check gives FAIL. With log on each line is also logged.
        /// </summary>
        public static string RunInGameTests(Type tests, bool log)
        {
            var lines = new List<string>();
            foreach (MethodInfo check in tests.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                         .Where(m => m.ReturnType == typeof(string) && m.GetParameters().Length == 0 && !m.IsSpecialName))
            {
                string result;
                try { result = (string)check.Invoke(null, null); }
                catch (TargetInvocationException e) { result = "FAIL: threw " + e.InnerException.Message; }
                string line = check.Name + ": " + result;
                if (log) ModLog.Info("selftest " + line);
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }
    }

    /// <summary>The flat test ground around the world origin.</summary>
    public static class TestArena
    {
        public static readonly Vector3 Centre = new Vector3(0f, 0f, 0f);

        public static string MovePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return "FAIL: no local player";
            player.transform.position = Centre;
            player.transform.rotation = Quaternion.identity;
            return "OK: player at " + Centre.ToString("F1");
        }

        /// <summary>A point side metres to the right and ahead metres in front of the local player.</summary>
        public static Vector3 InFront(float side, float ahead)
        {
            Transform t = Player.m_localPlayer != null ? Player.m_localPlayer.transform : null;
            if (t == null) return Centre + new Vector3(side, 0f, ahead);
            return t.position + t.right * side + t.forward * ahead;
        }
    }
}

/*
 * Reports IL manipulators that remove instructions, by detouring ILCursor.Remove and
 * ILCursor.RemoveRange. When enabled, each detour names the caller from the stack and warns once
 * per caller for each method. It then always runs the original removal.
 */
using BepInEx.Configuration;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModBlame
{
    internal class ILCursorRemove
    {
        /// <summary>
        /// Callers already reported for Remove. This set is kept apart from RemoveRange's, so one
        /// caller can be reported once for each method.
        /// </summary>
        private static readonly HashSet<string> removeEvents = new HashSet<string>();

        private static readonly HashSet<string> removeRangeEvents = new HashSet<string>();

        private static List<Regex> whitelist = new List<Regex>();

        internal static void Init()
        {
            PluginConfig.file.SettingChanged += ParseSettings;
            ParseSettings(null, null);

            new Hook(
               typeof(ILCursor).GetMethod("Remove"),
               LogILCursorRemove
           );

            new Hook(
                typeof(ILCursor).GetMethod("RemoveRange"),
                LogILCursorRemoveRange
            );
        }

        private static void ParseSettings(object sender, SettingChangedEventArgs e)
        {
            whitelist = Utils.SplitText(PluginConfig.cursorRemoveWhitelist.Value).Select(p => new Regex(p)).ToList();
        }

        private static ILCursor LogILCursorRemove(Func<ILCursor, ILCursor> orig, ILCursor self)
        {
            if (PluginConfig.cursorRemoveEnabled.Value)
            {
                string calledBy = ExtractCaller();
                // Whitelisted callers are never added to the set, so they are tested against the
                // whitelist again on every call.
                if (!removeEvents.Contains(calledBy) && !Utils.MatchPattern(calledBy, whitelist))
                {
                    Log.Warning($"ILCursor.Remove called by {calledBy}");
                    removeEvents.Add(calledBy);
                }
            }

            return orig(self);
        }

        private static ILCursor LogILCursorRemoveRange(Func<ILCursor, int, ILCursor> orig, ILCursor self, int num)
        {
            if (PluginConfig.cursorRemoveEnabled.Value)
            {
                string calledBy = ExtractCaller();
                if (!removeRangeEvents.Contains(calledBy) && !Utils.MatchPattern(calledBy, whitelist))
                {
                    Log.Warning($"ILCursor.RemoveRange called by {calledBy}");
                    removeRangeEvents.Add(calledBy);
                }
            }

            return orig(self, num);
        }

        /// <summary>
        /// Walks the stack from the innermost frame and returns the first method that has an
        /// ILContext parameter, which IL manipulators take. The result has the form
        /// DeclaringType.Name.
        /// </summary>
        private static string ExtractCaller()
        {
            StackTrace trace = new StackTrace();
            foreach (StackFrame frame in trace.GetFrames())
            {
                MethodBase method = frame.GetMethod();
                foreach (ParameterInfo parameter in method.GetParameters())
                {
                    if (parameter.ParameterType == typeof(ILContext))
                    {
                        return $"{method.DeclaringType}.{method.Name}";
                    }
                }
            }

            // With no such frame, the whole stack trace text becomes the key, so a caller counts
            // as already reported only when the exact same trace repeats.
            return trace.ToString();
        }
    }
}

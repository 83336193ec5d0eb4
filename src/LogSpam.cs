/*
 * Watches Unity's Debug.Log, LogWarning and LogError for text matching the Log Spam regexes, and
 * logs a warning with the call's stack trace. Init installs twelve hooks: three per overload, and
 * the three share one handler per signature. Each handler checks the message and then always
 * passes the original arguments on.
 */
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ModBlame
{
    internal class LogSpam
    {
        /// <summary>
        /// Empty by default, because the Text setting defaults to "" and SplitText then returns no
        /// entries. Nothing is reported until patterns are set.
        /// </summary>
        private static List<Regex> blacklist = new List<Regex>();

        internal static void Init()
        {
            PluginConfig.file.SettingChanged += ParseSettings;
            ParseSettings(null, null);

            HookDebugLogMethods(new Type[] { typeof(object) }, CatchLog_object, false);
            HookDebugLogMethods(new Type[] { typeof(object), typeof(UnityEngine.Object) }, CatchLog_object_Object, false);
            HookDebugLogMethods(new Type[] { typeof(string), typeof(object[]) }, CatchLog_string_params, true);
            HookDebugLogMethods(new Type[] { typeof(UnityEngine.Object), typeof(string), typeof(object[]) }, CatchLog_Object_string_params, true);
        }

        private static void ParseSettings(object sender, SettingChangedEventArgs e)
        {
            blacklist = Utils.SplitText(PluginConfig.logSpamText.Value).Select(p => new Regex(p)).ToList();
        }

        /// <summary>
        /// isFormat selects the Format variants. For example, arguments (string, object[]) with
        /// true hook LogFormat, LogWarningFormat and LogErrorFormat. The delegate must fit all
        /// three signatures.
        /// </summary>
        internal static void HookDebugLogMethods(Type[] arguments, Delegate delegateMethod, bool isFormat = false)
        {
            string suffix = isFormat ? "Format" : "";
            new Hook(typeof(UnityEngine.Debug).GetMethod("Log" + suffix, arguments), delegateMethod);
            new Hook(typeof(UnityEngine.Debug).GetMethod("LogWarning" + suffix, arguments), delegateMethod);
            new Hook(typeof(UnityEngine.Debug).GetMethod("LogError" + suffix, arguments), delegateMethod);
        }

        #region Hook Methods
        private static void CatchLog_object(Action<object> orig, object message)
        {
            CheckForSpam(message);
            orig(message);
        }

        private static void CatchLog_object_Object(Action<object, UnityEngine.Object> orig, object message, UnityEngine.Object context)
        {
            CheckForSpam(message);
            orig(message, context);
        }

        private static void CatchLog_string_params(LogDelegate_string_params orig, string text, params object[] args)
        {
            // The check sees the formatted text, so patterns match what the log shows rather than
            // the format string with its placeholders.
            CheckForSpam(string.Format(text, args));
            orig(text, args);
        }

        private static void CatchLog_Object_string_params(LogDelegate_Object_string_params orig, UnityEngine.Object context, string text, params object[] args)
        {
            CheckForSpam(string.Format(text, args));
            orig(context, text, args);
        }

        private static void CheckForSpam(object message)
        {
            // A null message is skipped. Otherwise the message's ToString is matched, so
            // non-string objects are tested by their text.
            if (PluginConfig.logSpamEnabled.Value && message != null && Utils.MatchPattern(message.ToString(), blacklist))
            {
                Log.Warning($"Blacklisted text \"{message}\" encountered:\n{new StackTrace()}");
            }
        }
        #endregion

        private delegate void LogDelegate_Object_string_params(UnityEngine.Object context, string text, params object[] args);

        private delegate void LogDelegate_string_params(string text, params object[] args);
    }
}

/*
 * Reports Harmony prefixes that may return false and MonoMod hooks that may never call the method
 * they wrap. Init detours Harmony's PatchInfo.AddPrefixes and the Hook constructor, so each later
 * registration runs normally and is then inspected. Each inspection builds a temporary ILHook with
 * ManualApply, calls Apply only to run a scan over the method's IL, and disposes it in finally.
 * origName carries the delegate type name from InspectHookForNoOrigInvoke to ScanForNoOrigInvoke,
 * so it must be set before Apply.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ModBlame
{
    internal class HookNoOrig
    {
        /// <summary>
        /// Regexes from the Hook No Orig whitelist; when empty, MatchPattern returns false, so
        /// nothing is excluded.
        /// </summary>
        private static List<Regex> whitelist = new List<Regex>();

        /// <summary>
        /// Name of the orig delegate type for the hook being scanned, or "NULL" when the hook
        /// method has no delegate parameter.
        /// </summary>
        private static string origName = null;

        internal static void Init()
        {
            // SettingChanged fires for any entry in the file, so edits to other settings also
            // rebuild the list. The direct call fills it from the values already loaded.
            PluginConfig.file.SettingChanged += ParseSettings;
            ParseSettings(null, null);

            new Hook(
                typeof(PatchInfo).GetMethod("AddPrefixes", BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic),
                InspectHarmonyPrefixForReturnFalse
            );

            new Hook(
                typeof(Hook).GetConstructor([typeof(MethodBase), typeof(MethodInfo), typeof(object), typeof(HookConfig).MakeByRefType()]),
                InspectHookForNoOrigInvoke
            );
        }

        private static void ParseSettings(object sender, SettingChangedEventArgs e)
        {
            whitelist = Utils.SplitText(PluginConfig.noOrigWhitelist.Value).Select(p => new Regex(p)).ToList();
        }

        private static void InspectHarmonyPrefixForReturnFalse(PatchInfoAddPrefixesDelegate orig, PatchInfo self, string owner, params HarmonyMethod[] methods)
        {
            // The real registration runs first, so the prefix is added before any inspection
            // happens.
            orig(self, owner, methods);

            foreach (HarmonyMethod method in methods)
            {
                MethodInfo prefix = method?.method;
                if (prefix != null && prefix.ReturnType == typeof(bool))
                {
                    string name = $"{prefix.DeclaringType}.{prefix.Name}";
                    if (PluginConfig.noOrigEnabled.Value && !Utils.MatchPattern(name, whitelist))
                    {
                        ILHook hook = null;
                        try
                        {
                            // ManualApply creates the hook without patching anything. Apply runs
                            // ScanForReturnFalse over the prefix body, and Dispose in finally
                            // removes the hook even when Apply or the scan throws.
                            hook = new ILHook(prefix, ScanForReturnFalse, new ILHookConfig { ManualApply = true });
                            hook.Apply();
                        }
                        catch (Exception ex)
                        {
                            Log.Error($"Failed to investigate {name} for Harmony prefix\n{ex}");
                        }
                        finally
                        {
                            hook?.Dispose();
                        }
                    }
                }
            }
        }

        private static void ScanForReturnFalse(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);

            // Matches only an ldc.i4.0 directly followed by ret, which is how "return false"
            // compiles. One such pair anywhere in the body is enough for a warning.
            bool matched = cursor.TryGotoNext(
                x => x.MatchLdcI4(0),
                x => x.MatchRet()
            );

            if (matched)
            {
                string name = il.Method.Name.Replace("::", ".");
                Log.Warning($"HarmonyPrefix returns false from {name}");
            }
        }

        private static void InspectHookForNoOrigInvoke(HookConstructorDelegate orig, Hook self, MethodBase method, MethodInfo to, object target, ref HookConfig hookConfig)
        {
            orig(self, method, to, target, ref hookConfig);

            string name = $"{to.DeclaringType}.{to.Name}";
            if (PluginConfig.noOrigEnabled.Value && !Utils.MatchPattern(name, whitelist))
            {
                ILHook hook = null;
                try
                {
                    // An iterator hook keeps its body in its state machine, so the scan targets
                    // that state machine's MoveNext through GetStateMachineTarget. Any other
                    // return type scans the hook method itself.
                    MethodInfo target_method = (to.ReturnType == typeof(IEnumerator) || (to.ReturnType.IsGenericType && to.ReturnType.GetGenericTypeDefinition() == typeof(IEnumerator<>)))
                        ? to.GetStateMachineTarget()
                        : to;

                    origName = "NULL";
                    // If several parameters are delegates, the last one wins. For a hook taking
                    // (orig_Update orig, Foo self), origName becomes "orig_Update".
                    foreach (ParameterInfo parameter in to.GetParameters())
                    {
                        if (typeof(Delegate).IsAssignableFrom(parameter.ParameterType))
                        {
                            origName = parameter.ParameterType.Name;
                        }
                    }

                    hook = new ILHook(target_method, ScanForNoOrigInvoke, new ILHookConfig { ManualApply = true });
                    hook.Apply();
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to investigate {name} for not calling orig\n{ex}");
                }
                finally
                {
                    hook?.Dispose();
                }
            }
        }

        private static void ScanForNoOrigInvoke(ILContext il)
        {
            ILCursor cursor = new ILCursor(il);
            MethodReference called_method = null;

            // Each call or callvirt is checked until one's full name contains origName. A call to
            // orig.Invoke passes, because its full name includes the delegate type. Returning
            // early means no warning.
            while (cursor.TryGotoNext(
                x => x.MatchCallOrCallvirt(out called_method)
            ))
            {
                if (called_method.FullName.Contains(origName))
                {
                    return;
                }
            }

            string name = il.Method.Name.Replace("::", ".");
            Log.Warning($"Orig skipped by {name}");
        }

        /// <summary>
        /// Matches the Hook constructor with the instance as the first parameter, so the detour can
        /// pass every argument to orig unchanged.
        /// </summary>
        private delegate void HookConstructorDelegate(Hook hook, MethodBase from, MethodInfo to, object target, ref HookConfig config);

        private delegate void PatchInfoAddPrefixesDelegate(PatchInfo patchInfo, string owner, params HarmonyMethod[] methods);
    }
}

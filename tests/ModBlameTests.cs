using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using RiskOfOptions;
using RiskOfOptions.Options;
using Xunit;
using Debug = UnityEngine.Debug;

namespace Tests
{
	/// <summary>
	/// ModBlame is started once, as the example starts it; each test then does what a mod does and
	/// reads what ModBlame printed.
	/// </summary>
	public class ModBlameTests
	{
		private const string ConfigPath = "BepInEx/config/___ExampleDev.ModBlame.cfg";

		private static readonly StringWriter console = new StringWriter();

		private static readonly string startLog;

		static ModBlameTests()
		{
			if (File.Exists(ConfigPath))
			{
				File.Delete(ConfigPath);
			}
			Console.SetOut(console);
			startLog = Logged(() => Program.Main([]));
		}

		private static string Logged(Action action)
		{
			int start = console.GetStringBuilder().Length;
			action();
			return console.ToString()[start..];
		}

		private static string[] Lines(string log) => log.Split('\n', StringSplitOptions.RemoveEmptyEntries);

		private static MethodInfo Method(string name) => typeof(ModBlameTests).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

		[Fact]
		public void StartBindsSettingsAndRegistersOptions()
		{
			Assert.Equal([
				"[Hook No Orig]", "Enable = True", "Whitelist = RoR2BepInExPack,MiscFixes,R2API.SkinIDRS.SetCustomIDRS,MultiplayerModTesting.Empty",
				"[ILCursor Remove]", "Enable = True", "Whitelist = RoR2BepInExPack,MiscFixes",
				"[Log Spam]", "Enable = True", "Text ="],
				File.ReadAllLines(ConfigPath).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith('#')));
			Assert.Equal("Find out which mods might be doing cursed stuff.", ModSettingsManager.Description);
			Assert.Equal([
				"Hook No Orig/Enable", "Hook No Orig/Whitelist", "ILCursor Remove/Enable", "ILCursor Remove/Whitelist", "Log Spam/Enable", "Log Spam/Text"],
				ModSettingsManager.Options.Select(o => $"{o.Entry.Section}/{o.Entry.Key}"));
			Assert.All(ModSettingsManager.Options, o => Assert.IsType(o.Entry is ConfigEntry<bool> ? typeof(CheckBoxOption) : typeof(StringInputFieldOption), o));
			Assert.Equal(("ModBlameIcon", 256f, 256f), (ModSettingsManager.Icon.name, ModSettingsManager.Icon.rect.width, ModSettingsManager.Icon.rect.height));
			// ModBlame's own hooks call orig and its own prefixes are not reported.
			Assert.DoesNotContain("[Warning", startLog);
			Assert.DoesNotContain("[Error", startLog);
		}

		private static bool skippedRan;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Skipped() => skippedRan = true;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Kept()
		{
		}

		private static bool ReturnsFalse()
		{
			return false;
		}

		private static bool ReturnsTrue()
		{
			return true;
		}

		private static class MiscFixesMod
		{
			public static bool ReturnsFalse()
			{
				return false;
			}
		}

		[Fact]
		public void HarmonyPrefixReturningFalseIsReported()
		{
			Harmony harmony = new Harmony("tests");
			string log = Logged(() =>
			{
				harmony.Patch(Method(nameof(Skipped)), new HarmonyMethod(Method(nameof(ReturnsFalse))));
				harmony.Patch(Method(nameof(Kept)), new HarmonyMethod(Method(nameof(ReturnsTrue))));
				harmony.Patch(Method(nameof(Kept)), new HarmonyMethod(typeof(MiscFixesMod).GetMethod(nameof(MiscFixesMod.ReturnsFalse))));
				Skipped();
			});
			Assert.Equal(["[Warning:ModBlame] HarmonyPrefix returns false from Tests.ModBlameTests.ReturnsFalse"], Lines(log));
			Assert.False(skippedRan);
		}

		private static bool doubledRan;

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int Doubled(int x)
		{
			doubledRan = true;
			return x * 2;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int Tripled(int x) => x * 3;

		private static IEnumerator Counted(int n)
		{
			yield return n;
		}

		private static int NeverOrig(Func<int, int> orig, int x) => 0;

		private static int CallsOrig(Func<int, int> orig, int x) => orig(x + 1) + 100;

		private static IEnumerator IteratesOrig(Func<int, IEnumerator> orig, int n)
		{
			yield return orig(n);
		}

		[Fact]
		public void HookThatNeverCallsOrigIsReported()
		{
			string log = Logged(() =>
			{
				new Hook(Method(nameof(Doubled)), NeverOrig);
				new Hook(Method(nameof(Tripled)), CallsOrig);
				new Hook(Method(nameof(Counted)), IteratesOrig);
			});
			Assert.Equal(["[Warning:ModBlame] Orig skipped by Tests.ModBlameTests.NeverOrig"], Lines(log));
			Assert.Equal((0, false, 106), (Doubled(4), doubledRan, Tripled(1)));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static int Computed(int x) => x * 5 + 3;

		private static ILContext edited;

		private static void RemovesInstructions(ILContext il)
		{
			ILCursor cursor = new ILCursor(il);
			cursor.TryGotoNext(x => x.MatchLdcI4(5));
			cursor.Remove();
			cursor.RemoveRange(2);
			edited = il;
		}

		[Fact]
		public void ILCursorRemoveIsReportedOncePerCaller()
		{
			string log = Logged(() =>
			{
				new ILHook(Method(nameof(Computed)), RemovesInstructions, new ILHookConfig());
				new ILHook(Method(nameof(Computed)), RemovesInstructions, new ILHookConfig());
			});
			Assert.Equal([
				"[Warning:ModBlame] ILCursor.Remove called by Tests.ModBlameTests.RemovesInstructions",
				"[Warning:ModBlame] ILCursor.RemoveRange called by Tests.ModBlameTests.RemovesInstructions"], Lines(log));
			Assert.Equal([OpCodes.Ldarg_0, OpCodes.Add, OpCodes.Ret], edited.Method.Body.Instructions.Select(i => i.OpCode));
		}

		[Fact]
		public void BlacklistedLogTextIsReportedWithTrace()
		{
			ConfigEntry<string> text = (ConfigEntry<string>)ModSettingsManager.Options.Single(o => o.Entry.Key == "Text").Entry;
			string before = Logged(() => Debug.Log("some spam"));
			text.Value = "spam, ,noise ";
			string log = Logged(() =>
			{
				Debug.Log("some spam");
				Debug.LogWarningFormat("{0} noise", 3);
				Debug.LogError("spam again", new UnityEngine.Object());
				Debug.Log("all clean here");
			});
			text.Value = "";
			Assert.Equal(["some spam"], Lines(before));
			Assert.Equal([
				"[Warning:ModBlame] Blacklisted text \"some spam\" encountered:", "some spam",
				"[Warning:ModBlame] Blacklisted text \"3 noise\" encountered:", "3 noise",
				"[Warning:ModBlame] Blacklisted text \"spam again\" encountered:", "spam again",
				"all clean here"],
				Lines(log).Where(l => !l.StartsWith("   at ")));
			Assert.Equal(3, Regex.Matches(log, @"encountered:\n(   at .*\n)*   at Tests\.ModBlameTests\.BlacklistedLogTextIsReportedWithTrace\(").Count);
		}
	}
}

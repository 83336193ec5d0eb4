// Stand-in for MonoMod (not served here). Hook hands each detour to Lib.Harmony as a prefix, and
// ILHook reads a method's IL with Mono.Cecil and runs the manipulator on it. A manipulator's edits
// are not compiled back into the running method: no served package does that, and ModBlame only
// reads the IL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using Code = Mono.Cecil.Cil.Code;

namespace MonoMod.RuntimeDetour
{
	public struct HookConfig
	{
	}

	/// <summary>
	/// Detours a method to a method whose first parameter is orig, then the instance (for instance
	/// methods and constructors), then the arguments. A second Hook on the same method wraps the
	/// first.
	/// </summary>
	public class Hook
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");

		private static readonly Dictionary<RuntimeMethodHandle, Hook> outermost = new Dictionary<RuntimeMethodHandle, Hook>();

		private static HookConfig defaultConfig;

		/// <summary>
		/// Set by orig, so that the next entry into the detoured method runs its original body.
		/// </summary>
		[ThreadStatic]
		private static bool passThrough;

		private readonly MethodBase from;
		private readonly MethodInfo to;
		private readonly object target;
		private readonly Hook inner;
		private readonly Delegate orig;

		public Hook(MethodBase from, Delegate to) : this(from, to.Method, to.Target, ref defaultConfig)
		{
		}

		/// <summary>
		/// Every Hook passes through here, so a detour on this constructor sees them all.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Hook(MethodBase from, MethodInfo to, object target, ref HookConfig config)
		{
			this.from = from;
			this.to = to;
			this.target = target;
			orig = MakeOrig(to.GetParameters()[0].ParameterType);
			if (!outermost.TryGetValue(from.MethodHandle, out inner))
			{
				// Harmony refuses __result on void methods and constructors.
				string prefix = from is MethodInfo method && method.ReturnType != typeof(void) ? nameof(ResultPrefix) : nameof(VoidPrefix);
				harmony.Patch(from, new HarmonyMethod(typeof(Hook).GetMethod(prefix, BindingFlags.NonPublic | BindingFlags.Static)));
			}
			outermost[from.MethodHandle] = this;
		}

		// The prefixes return what Detour returns, so neither reads as a prefix that returns false.
		private static bool VoidPrefix(object __instance, object[] __args, MethodBase __originalMethod)
		{
			object result = null;
			return Detour(__originalMethod, __instance, __args, ref result);
		}

		private static bool ResultPrefix(object __instance, object[] __args, MethodBase __originalMethod, ref object __result)
		{
			return Detour(__originalMethod, __instance, __args, ref __result);
		}

		/// <summary>
		/// Runs the outermost hook in place of the original body, unless orig is entering it.
		/// </summary>
		private static bool Detour(MethodBase original, object instance, object[] args, ref object result)
		{
			if (passThrough)
			{
				passThrough = false;
				return true;
			}
			result = outermost[original.MethodHandle].Invoke(instance, args);
			return false;
		}

		/// <summary>
		/// Calls the hook method and copies ref arguments back into args, which Harmony writes into
		/// the caller's ref parameters.
		/// </summary>
		private object Invoke(object instance, object[] args)
		{
			object[] all = [orig, .. from.IsStatic ? [] : new[] { instance }, .. args];
			object result = to.Invoke(target, BindingFlags.DoNotWrapExceptions, null, all, null);
			Array.Copy(all, all.Length - args.Length, args, 0, args.Length);
			return result;
		}

		/// <summary>
		/// What orig runs: the hook that this one wraps, else the original body.
		/// </summary>
		private object RunInner(object instance, object[] args)
		{
			if (inner != null)
			{
				return inner.Invoke(instance, args);
			}
			passThrough = true;
			return from.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, args, null);
		}

		/// <summary>
		/// Builds orig for any delegate type: it packs its arguments, runs RunInner, then writes
		/// ref arguments and the result back.
		/// </summary>
		private Delegate MakeOrig(Type delegateType)
		{
			MethodInfo invoke = delegateType.GetMethod("Invoke");
			ParameterExpression[] parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
			int skip = from.IsStatic ? 0 : 1;
			ParameterExpression args = Expression.Variable(typeof(object[]));
			ParameterExpression result = Expression.Variable(typeof(object));
			List<Expression> body = [
				Expression.Assign(args, Expression.NewArrayInit(typeof(object), parameters.Skip(skip).Select(p => Expression.Convert(p, typeof(object))))),
				Expression.Assign(result, Expression.Call(
					Expression.Constant(this),
					typeof(Hook).GetMethod(nameof(RunInner), BindingFlags.NonPublic | BindingFlags.Instance),
					skip == 0 ? Expression.Constant(null) : Expression.Convert(parameters[0], typeof(object)),
					args)),
			];
			for (int i = skip; i < parameters.Length; i++)
			{
				if (parameters[i].IsByRef)
				{
					body.Add(Expression.Assign(parameters[i], Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(i - skip)), parameters[i].Type)));
				}
			}
			body.Add(invoke.ReturnType == typeof(void) ? Expression.Empty() : Expression.Convert(result, invoke.ReturnType));
			return Expression.Lambda(delegateType, Expression.Block(new[] { args, result }, body), parameters).Compile();
		}
	}

	public struct ILHookConfig
	{
		public bool ManualApply;
	}

	public class ILHook : IDisposable
	{
		private readonly MethodBase from;
		private readonly ILContext.Manipulator manipulator;

		public ILHook(MethodBase from, ILContext.Manipulator manipulator, ILHookConfig config)
		{
			this.from = from;
			this.manipulator = manipulator;
			if (!config.ManualApply)
			{
				Apply();
			}
		}

		/// <summary>
		/// Reads the method's body afresh from its module's file and runs the manipulator on it.
		/// </summary>
		public void Apply()
		{
			ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(from.Module.FullyQualifiedName)));
			MethodDefinition method = (MethodDefinition)module.LookupToken(from.MetadataToken);
			method.Name = $"{from.DeclaringType}::{from.Name}";
			manipulator(new ILContext(method));
		}

		/// <summary>
		/// Nothing was compiled into the running method, so there is nothing to undo.
		/// </summary>
		public void Dispose()
		{
		}
	}
}

namespace MonoMod.Cil
{
	public class ILContext(MethodDefinition method)
	{
		public delegate void Manipulator(ILContext il);

		public MethodDefinition Method { get; } = method;
	}

	public class ILCursor(ILContext context)
	{
		private int index;

		/// <summary>
		/// Where the next search starts: after a match, past it.
		/// </summary>
		private int next;

		private Mono.Collections.Generic.Collection<Instruction> Instrs => context.Method.Body.Instructions;

		/// <summary>
		/// Finds consecutive instructions that match the predicates and moves before them.
		/// </summary>
		public bool TryGotoNext(params Func<Instruction, bool>[] predicates)
		{
			for (int i = next; i + predicates.Length <= Instrs.Count; i++)
			{
				if (Enumerable.Range(0, predicates.Length).All(j => predicates[j](Instrs[i + j])))
				{
					index = i;
					next = i + 1;
					return true;
				}
			}
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ILCursor Remove() => Cut(1);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ILCursor RemoveRange(int num) => Cut(num);

		private ILCursor Cut(int num)
		{
			for (int i = 0; i < num; i++)
			{
				Instrs.RemoveAt(index);
			}
			next = index;
			return this;
		}
	}

	public static class ILPatternMatchingExt
	{
		public static bool MatchLdcI4(this Instruction instr, int value) => instr.OpCode.Code switch
		{
			Code.Ldc_I4 => (int)instr.Operand == value,
			Code.Ldc_I4_S => (sbyte)instr.Operand == value,
			Code.Ldc_I4_M1 => value == -1,
			>= Code.Ldc_I4_0 and <= Code.Ldc_I4_8 => instr.OpCode.Code - Code.Ldc_I4_0 == value,
			_ => false,
		};

		public static bool MatchRet(this Instruction instr) => instr.OpCode.Code == Code.Ret;

		public static bool MatchCallOrCallvirt(this Instruction instr, out MethodReference method)
		{
			method = instr.Operand as MethodReference;
			return instr.OpCode.Code is Code.Call or Code.Callvirt;
		}
	}
}

namespace MonoMod.Utils
{
	public static class Extensions
	{
		/// <summary>
		/// The MoveNext of the state machine that the compiler made for an iterator method.
		/// </summary>
		public static MethodInfo GetStateMachineTarget(this MethodInfo method) =>
			method.GetCustomAttribute<StateMachineAttribute>()?.StateMachineType.GetMethod("MoveNext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
	}
}

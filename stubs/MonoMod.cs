// Small working replacement for MonoMod's hook endpoints: Add and Remove, with the detouring done by
// Lib.Harmony. A hook's first parameter is orig, a delegate of the hooked method's own form, self
// first; hooks on one method stack, the newest outermost. Only methods that return nothing are hooked.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
	// Holds the namespace that the plugin names.
	internal class Hook
	{
	}
}

namespace MonoMod.RuntimeDetour.HookGen
{
	public static class HookEndpointManager
	{
		private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
		private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();

		// Set just before orig runs the method as it was, so that the prefix lets it through once.
		[ThreadStatic]
		private static bool runOriginal;

		public static void Add(MethodBase method, Delegate hook)
		{
			if (!hooks.TryGetValue(method, out List<Delegate> stack))
			{
				hooks[method] = stack = new List<Delegate>();
				harmony.Patch(method, new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
			}
			stack.Add(hook);
		}

		// The hook is found by delegate equality; after the last one the method runs as before.
		public static void Remove(MethodBase method, Delegate hook)
		{
			if (hooks.TryGetValue(method, out List<Delegate> stack) && stack.Remove(hook) && stack.Count == 0)
			{
				hooks.Remove(method);
				harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
			}
		}

		private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
		{
			if (runOriginal)
			{
				runOriginal = false;
				return true;
			}
			object[] arguments = __originalMethod.IsStatic ? __args : __args.Prepend(__instance).ToArray();
			Call(__originalMethod, hooks[__originalMethod].Count - 1, arguments);
			return false;
		}

		// Runs hook number level with an orig that runs the level below it, or the method itself.
		private static void Call(MethodBase method, int level, object[] arguments)
		{
			if (level < 0)
			{
				runOriginal = true;
				method.Invoke(method.IsStatic ? null : arguments[0], BindingFlags.DoNotWrapExceptions, null, method.IsStatic ? arguments : arguments.Skip(1).ToArray(), null);
				return;
			}
			Delegate hook = hooks[method][level];
			Type origType = hook.Method.GetParameters()[0].ParameterType;
			ParameterExpression[] origParameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
			Delegate orig = Expression.Lambda(origType, Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(Call), BindingFlags.NonPublic | BindingFlags.Static), Expression.Constant(method, typeof(MethodBase)), Expression.Constant(level - 1), Expression.NewArrayInit(typeof(object), origParameters.Select(parameter => Expression.Convert(parameter, typeof(object))))), origParameters).Compile();
			hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, arguments.Prepend(orig).ToArray(), null);
		}
	}
}

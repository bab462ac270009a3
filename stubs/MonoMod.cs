// Stand-in for MonoMod's hooks (MonoMod.RuntimeDetour, MonoMod.RuntimeDetour.HookGen) that hands
// each detour on to Lib.Harmony: a hooked method is patched once with one prefix, which calls the
// method's current hook with an orig delegate that runs the original, and lets the original run
// when no hook is set. Only hooks on void instance methods are handled, the only kind set here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;

        private readonly Delegate to;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply() => Detours.Set(from, to);
    }

    internal static class Detours
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");

        private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();

        // Set by an orig delegate right before it calls the method, so that one call runs the original.
        [ThreadStatic]
        private static bool callOriginal;

        internal static void Set(MethodBase method, Delegate hook)
        {
            if (!hooks.ContainsKey(method))
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(Detours), nameof(Prefix)));
            }
            hooks[method] = hook;
        }

        internal static void Remove(MethodBase method, Delegate hook)
        {
            if (hooks.TryGetValue(method, out var current) && Equals(current, hook)) hooks[method] = null;
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callOriginal)
            {
                callOriginal = false;
                return true;
            }
            var hook = hooks[__originalMethod];
            if (hook == null) return true;
            hook.DynamicInvoke(new[] { Orig(hook, __originalMethod), __instance }.Concat(__args).ToArray());
            return false;
        }

        /// <summary>Builds the hook's orig delegate (its first parameter's type) around a call of the method.</summary>
        private static Delegate Orig(Delegate hook, MethodBase method)
        {
            var origType = hook.Method.GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            var body = Expression.Block(
                Expression.Assign(Expression.Field(null, typeof(Detours).GetField(nameof(callOriginal), BindingFlags.NonPublic | BindingFlags.Static)), Expression.Constant(true)),
                Expression.Call(parameters[0], (MethodInfo)method, parameters.Skip(1)));
            return Expression.Lambda(origType, body, parameters).Compile();
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        public static void Add(MethodBase method, Delegate hookDelegate) => Detours.Set(method, hookDelegate);

        public static void Remove(MethodBase method, Delegate hookDelegate) => Detours.Remove(method, hookDelegate);
    }
}

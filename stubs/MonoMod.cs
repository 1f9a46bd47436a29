// Replacement for MonoMod.RuntimeDetour (Hook, HookEndpointManager), which is not served here: it hands the
// detour to Lib.Harmony. A hook's delegate takes orig first, then the instance, then the method's arguments.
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

        public void Apply() => HookGen.HookEndpointManager.Add(from, to);
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour");
        private static readonly Dictionary<MethodBase, Delegate> hooks = new Dictionary<MethodBase, Delegate>();

        // Set while orig runs the method's own body, so that its prefix lets that one call pass.
        [ThreadStatic]
        private static bool callingOrig;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.ContainsKey(method))
            {
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            hooks[method] = hookDelegate;
        }

        public static void Remove(MethodBase method, Delegate hookDelegate)
        {
            if (hooks.TryGetValue(method, out var hook) && hook.Equals(hookDelegate))
            {
                hooks.Remove(method);
                harmony.Unpatch(method, HarmonyPatchType.Prefix, harmony.Id);
            }
        }

        // Runs the hook in the method's stead (the hooked methods return nothing), but for the one call that orig makes.
        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callingOrig)
            {
                callingOrig = false;
                return true;
            }
            var hook = hooks[__originalMethod];
            var orig = NewOrig(hook.Method.GetParameters()[0].ParameterType, __originalMethod);
            var arguments = new object[] { orig }.Concat(__originalMethod.IsStatic ? __args : __args.Prepend(__instance)).ToArray();
            hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            return false;
        }

        // A delegate of the hook's orig type that runs the method's own body.
        private static Delegate NewOrig(Type origType, MethodBase method)
        {
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(CallOrig), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(method), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(origType, call, parameters).Compile();
        }

        private static void CallOrig(MethodBase method, object[] arguments)
        {
            callingOrig = true;
            try
            {
                var instance = method.IsStatic ? null : arguments[0];
                method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments.Skip(method.IsStatic ? 0 : 1).ToArray(), null);
            }
            finally
            {
                callingOrig = false;
            }
        }
    }
}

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
                var returnsVoid = method is MethodInfo info && info.ReturnType == typeof(void);
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(
                    returnsVoid ? nameof(Prefix) : nameof(PrefixWithResult), BindingFlags.NonPublic | BindingFlags.Static)));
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

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args) =>
            Run(__originalMethod, __instance, __args, out _);

        private static bool PrefixWithResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result) =>
            Run(__originalMethod, __instance, __args, out __result);

        // Runs the hook in the method's stead, but for the one call that orig makes.
        private static bool Run(MethodBase method, object instance, object[] args, out object result)
        {
            result = null;
            if (callingOrig)
            {
                callingOrig = false;
                return true;
            }
            var hook = hooks[method];
            var orig = NewOrig(hook.Method.GetParameters()[0].ParameterType, method);
            var arguments = new object[] { orig }.Concat(method.IsStatic ? args : args.Prepend(instance)).ToArray();
            result = hook.Method.Invoke(hook.Target, BindingFlags.DoNotWrapExceptions, null, arguments, null);
            return false;
        }

        // A delegate of the hook's orig type that runs the method's own body.
        private static Delegate NewOrig(Type origType, MethodBase method)
        {
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Call(typeof(HookEndpointManager).GetMethod(nameof(CallOrig), BindingFlags.NonPublic | BindingFlags.Static),
                Expression.Constant(method), Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            var returnType = origType.GetMethod("Invoke").ReturnType;
            return Expression.Lambda(origType, returnType == typeof(void) ? call : Expression.Convert(call, returnType), parameters).Compile();
        }

        private static object CallOrig(MethodBase method, object[] arguments)
        {
            callingOrig = true;
            try
            {
                var instance = method.IsStatic ? null : arguments[0];
                return method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, arguments.Skip(method.IsStatic ? 0 : 1).ToArray(), null);
            }
            finally
            {
                callingOrig = false;
            }
        }
    }
}

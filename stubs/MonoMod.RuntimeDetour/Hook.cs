// Stand-in for MonoMod.RuntimeDetour (not the real library): Hook detours a method to a (orig, self, args) target.
// Written from the mod's calls; the detour itself is done by Lib.Harmony (net10.0 build; the netstandard2.1
// build is only the compile surface for the mod and refuses to detour).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour
{
    public partial class Hook : IDisposable
    {
        private static readonly Dictionary<MethodBase, Hook> active = new Dictionary<MethodBase, Hook>();
        private static readonly MethodInfo prefixVoid = typeof(Hook).GetMethod(nameof(PrefixVoid), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo prefixResult = typeof(Hook).GetMethod(nameof(PrefixResult), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo callOriginal = typeof(Hook).GetMethod(nameof(CallOriginal), BindingFlags.NonPublic | BindingFlags.Static);
#if NET
        private static int count;
#endif

        // Set by orig(...) just before it re-enters the patched method, so the prefix lets the
        // original body run once.
        [ThreadStatic] private static Hook bypassing;

        private readonly MethodBase from;
        private readonly MethodInfo to;
#if NET
        private readonly Harmony harmony;
#endif
        private readonly Delegate orig;
        private readonly bool hasSelf;

        public Hook(MethodBase from, MethodInfo to)
        {
            this.from = from ?? throw new ArgumentNullException(nameof(from));
            this.to = to ?? throw new ArgumentNullException(nameof(to));
            if (!to.IsStatic)
                throw new ArgumentException("hook target must be static: " + to);
            hasSelf = !from.IsStatic;
            var fromParams = from.GetParameters();
            var toParams = to.GetParameters();
            int expected = 1 + (hasSelf ? 1 : 0) + fromParams.Length;
            if (toParams.Length != expected || !typeof(Delegate).IsAssignableFrom(toParams[0].ParameterType))
                throw new ArgumentException($"hook target {to} must take (orig, {(hasSelf ? "self, " : "")}{fromParams.Length} argument(s)) of {from}");
            orig = MakeOrig(toParams[0].ParameterType);
#if !NET
            throw new PlatformNotSupportedException("MonoMod.RuntimeDetour stand-in: detours need the net10.0 build (Lib.Harmony)");
#else
            lock (active)
            {
                if (active.ContainsKey(from))
                    throw new InvalidOperationException("method already hooked: " + from);
                active[from] = this;
            }
            harmony = new Harmony("MonoMod.RuntimeDetour.Hook." + (++count));
            try
            {
                bool isVoid = !(from is MethodInfo mi) || mi.ReturnType == typeof(void);
                harmony.Patch(from, prefix: new HarmonyMethod(isVoid ? prefixVoid : prefixResult));
            }
            catch
            {
                lock (active) active.Remove(from);
                throw;
            }
#endif
        }

        public void Dispose()
        {
            lock (active)
            {
                if (!active.TryGetValue(from, out var h) || h != this)
                    return;
                active.Remove(from);
            }
#if NET
            harmony.UnpatchAll(harmony.Id);
#endif
        }

        // Builds a delegate of the target's first parameter type that calls CallOriginal(this, self, args).
        private Delegate MakeOrig(Type delegateType)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            int offset = hasSelf ? 1 : 0;
            Expression self = hasSelf ? (Expression)Expression.Convert(ps[0], typeof(object)) : Expression.Constant(null);
            var args = Expression.NewArrayInit(typeof(object), ps.Skip(offset).Select(p => (Expression)Expression.Convert(p, typeof(object))));
            Expression call = Expression.Call(callOriginal, Expression.Constant(this), self, args);
            Expression body = invoke.ReturnType == typeof(void) ? call : Expression.Convert(call, invoke.ReturnType);
            return Expression.Lambda(delegateType, body, ps).Compile();
        }

        private static object CallOriginal(Hook hook, object self, object[] args)
        {
            bypassing = hook;
            try
            {
                return hook.from.Invoke(self, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            finally
            {
                bypassing = null;
            }
        }

        private static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Prefix(__originalMethod, __instance, __args, ref result);
        }

        private static bool PrefixResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            return Prefix(__originalMethod, __instance, __args, ref __result);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args, ref object __result)
        {
            if (bypassing != null && bypassing.from == __originalMethod)
            {
                bypassing = null;
                return true;
            }
            Hook hook;
            lock (active)
                if (!active.TryGetValue(__originalMethod, out hook))
                    return true;
            int offset = hook.hasSelf ? 2 : 1;
            var call = new object[offset + __args.Length];
            call[0] = hook.orig;
            if (hook.hasSelf)
                call[1] = __instance;
            Array.Copy(__args, 0, call, offset, __args.Length);
            object result;
            try
            {
                result = hook.to.Invoke(null, call);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            __result = result;
            return false;
        }
    }
}

// Replaces MonoMod.RuntimeDetour, which no registry here serves: Hook and HookEndpointManager hand
// the detour to a Lib.Harmony prefix. Hooks on one method stack, the newest outermost; each takes
// orig first, then self and the arguments, and orig runs the hook beneath it or the original.
// Only instance methods that return void are hooked here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;

namespace MonoMod.RuntimeDetour
{
    public class Hook
    {
        private readonly MethodBase from;
        private readonly Delegate to;
        private bool applied;

        public Hook(MethodBase from, Delegate to)
        {
            this.from = from;
            this.to = to;
        }

        public void Apply()
        {
            if (!applied)
                HookGen.HookEndpointManager.Add(from, to);
            applied = true;
        }
    }
}

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        private static readonly Harmony harmony = new("MonoMod.RuntimeDetour.HookGen");
        private static readonly Dictionary<MethodBase, List<Delegate>> hooksByMethod = new();
        private static readonly Dictionary<(MethodBase, int, Type), Delegate> origsByLevel = new();
        [ThreadStatic] private static MethodBase originalToRun;

        public static void Add(MethodBase method, Delegate hook)
        {
            if (!hooksByMethod.TryGetValue(method, out List<Delegate> hooks))
            {
                hooksByMethod[method] = hooks = new List<Delegate>();
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
            hooks.Add(hook);
        }

        // Takes off the newest hook equal to the given one.
        public static void Remove(MethodBase method, Delegate hook)
        {
            if (hooksByMethod.TryGetValue(method, out List<Delegate> hooks) && hooks.LastIndexOf(hook) is int index and >= 0)
                hooks.RemoveAt(index);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (originalToRun == __originalMethod)
            {
                originalToRun = null;
                return true;
            }
            int count = hooksByMethod[__originalMethod].Count;
            if (count > 0)
                Invoke(__originalMethod, count - 1, __instance, __args);
            return count == 0;
        }

        private static void Invoke(MethodBase method, int level, object self, object[] args)
        {
            if (level < 0)
            {
                originalToRun = method;
                method.Invoke(self, BindingFlags.DoNotWrapExceptions, null, args, null);
                return;
            }
            Delegate hook = hooksByMethod[method][level];
            // orig runs whatever hook is beneath this level when it is called, so one compiled
            // orig serves each method, level and hook delegate type.
            if (!origsByLevel.TryGetValue((method, level, hook.GetType()), out Delegate orig))
            {
                Type origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                ParameterExpression[] parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
                origsByLevel[(method, level, hook.GetType())] = orig = Expression.Lambda(origType, Expression.Call(
                    typeof(HookEndpointManager).GetMethod(nameof(Invoke), BindingFlags.NonPublic | BindingFlags.Static),
                    Expression.Constant(method, typeof(MethodBase)),
                    Expression.Constant(level - 1),
                    Expression.Convert(parameters[0], typeof(object)),
                    Expression.NewArrayInit(typeof(object), parameters.Skip(1).Select(parameter => Expression.Convert(parameter, typeof(object))))), parameters).Compile();
            }
            try
            {
                hook.DynamicInvoke(new object[] { orig, self }.Concat(args).ToArray());
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Throw(e.InnerException);
            }
        }
    }
}

/*
 * Stand-in for MonoMod's runtime detours (MonoMod.RuntimeDetour.Hook and DetourConfig). No method
 * body is patched: a hook is registered against a MethodBase until it is disposed, and the
 * stand-in host's detourable methods run their own body through Detours.Run, which wraps it in
 * every hook registered on that method. Each hook gets `orig`, a delegate of its first parameter's
 * type that calls the next hook in, and finally the method's own body. Higher priority is outer.
 */
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour;

public sealed class DetourConfig(string id, int? priority = null, int subPriority = 0)
{
    internal string Id { get; } = id;
    internal int Priority { get; } = priority ?? 0;
    internal int SubPriority { get; } = subPriority;
}

public sealed class Hook : IDisposable
{
    internal MethodBase Source { get; }
    internal Delegate Target { get; }
    internal DetourConfig Config { get; }

    public Hook(MethodBase source, Delegate target) : this(source, target, null)
    {
    }

    public Hook(MethodBase source, Delegate target, DetourConfig config)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(target);
        var parameters = target.Method.GetParameters();
        if (parameters.Length == 0 || !typeof(Delegate).IsAssignableFrom(parameters[0].ParameterType))
            throw new ArgumentException($"A hook on {source.Name} takes the original method as its first parameter.");
        Source = source;
        Target = target;
        Config = config;
        Detours.Register(this);
    }

    public void Dispose() => Detours.Unregister(this);
}

/// <summary>The registry the stand-in host's detourable methods run through.</summary>
public static class Detours
{
    private static readonly Dictionary<MethodBase, List<Hook>> Hooks = new();

    internal static void Register(Hook hook)
    {
        lock (Hooks)
        {
            if (!Hooks.TryGetValue(hook.Source, out var list))
                Hooks[hook.Source] = list = new List<Hook>();
            list.Add(hook);
        }
    }

    internal static void Unregister(Hook hook)
    {
        lock (Hooks)
        {
            if (Hooks.TryGetValue(hook.Source, out var list))
                list.Remove(hook);
        }
    }

    /// <summary>Runs <paramref name="body"/> (the method's own code, taking the instance first for
    /// an instance method) inside every hook registered on <paramref name="method"/>.</summary>
    public static object Run(MethodBase method, Func<object[], object> body, params object[] args)
    {
        Hook[] hooks;
        lock (Hooks)
        {
            hooks = Hooks.TryGetValue(method, out var list)
                ? list.OrderBy(h => h.Config?.Priority ?? 0).ThenBy(h => h.Config?.SubPriority ?? 0).ToArray()
                : [];
        }
        var next = body;
        // The lowest priority is wrapped first, so it ends up innermost.
        foreach (var hook in hooks)
        {
            var inner = next;
            var origType = hook.Target.Method.GetParameters()[0].ParameterType;
            next = a =>
            {
                try
                {
                    return hook.Target.DynamicInvoke([Wrap(origType, inner), .. a]);
                }
                catch (TargetInvocationException e) when (e.InnerException is not null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                    throw;
                }
            };
        }
        return next(args);
    }

    /// <summary>A delegate of <paramref name="delegateType"/> that hands its arguments to
    /// <paramref name="call"/>.</summary>
    private static Delegate Wrap(Type delegateType, Func<object[], object> call)
    {
        var invoke = delegateType.GetMethod("Invoke")!;
        var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        Expression body = Expression.Invoke(Expression.Constant(call),
            Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
        body = invoke.ReturnType == typeof(void)
            ? Expression.Block(typeof(void), body)
            : Expression.Convert(body, invoke.ReturnType);
        return Expression.Lambda(delegateType, body, parameters).Compile();
    }
}

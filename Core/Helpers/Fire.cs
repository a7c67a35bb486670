/*
 * Runs delegates in the background inside their own DI scope. Forget queues Wait on the thread
 * pool and returns at once without observing the task. Wait creates a scope, resolves every
 * parameter of the delegate's method from that scope by type, invokes the delegate, awaits the
 * returned task and then disposes the scope. Exceptions are logged under the "Fire.Executor"
 * category; the untyped Wait swallows them, while Wait<T> rethrows.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Core.Helpers;

public static class Fire
{
    public static void Forget(this IServiceScopeFactory scopeFactory, System.Delegate action)
    {
        Task.Run(() => Wait(scopeFactory, action));
    }

    public static void Forget<T>(IServiceScopeFactory scopeFactory, Func<T, Task> action)
    {
        Forget(scopeFactory, (System.Delegate)action);
    }
    
    private static object[] GetResolvedParameters(IServiceProvider provider, MethodInfo method)
    {
        var parameters = method.GetParameters();
        var resolvedParameters = parameters.Select(param =>
        {
            var paramType = param.ParameterType;
            // GetRequiredService throws for an unregistered parameter type; that happens inside
            // Wait's try block, so it is logged too.
            return provider.GetRequiredService(paramType);
        });
        return resolvedParameters.ToArray();
    }
    
    public static async Task Wait(IServiceScopeFactory scopeFactory, System.Delegate action)
    {
        using var scope = scopeFactory.CreateScope();
        try
        {
            var args = GetResolvedParameters(scope.ServiceProvider, action.Method);
            // The delegate must return a Task; exceptions it throws before returning one arrive
            // wrapped in TargetInvocationException by DynamicInvoke.
            await (Task)action.DynamicInvoke(args);
        }
        catch (Exception e)
        {
            scope.ServiceProvider.GetRequiredService<ILoggerFactory>()
                .CreateLogger("Fire.Executor")
                .LogError(e, "Uncaught Exception during task execution");
        }
    }

    public static Task<T> Wait<T>(IServiceScopeFactory scopeFactory, System.Delegate action)
    {
        async Task<T> Action()
        {
            using var scope = scopeFactory.CreateScope();
            try
            {
                var args = GetResolvedParameters(scope.ServiceProvider, action.Method);
                return await (Task<T>)action.DynamicInvoke(args);
            }
            catch (Exception e)
            {
                scope.ServiceProvider.GetRequiredService<ILoggerFactory>()
                    .CreateLogger("Fire.Executor")
                    .LogError(e, "Uncaught Exception during task execution");
                throw;
            }
        }
        return Action();
    }
}

using System.Reflection;

using Torritix.TechHub.Analytics;
using Torritix.TechHub.Sdk.BaseClientSdk;

namespace Torritix.TechHub.Client.Analytics.Tests;

/// <summary>
/// Wraps the service's request handler or a client's datatype store so that every stream of
/// references it returns ends with a null, as a faulty service might send.
/// </summary>
public class NullAppender : DispatchProxy
{
    private object _target = null!;

    public static object Wrap(object target) => target switch
    {
        IClientRequestHandler => Create<IClientRequestHandler>(target),
        IDatatypeStore => Create<IDatatypeStore>(target),
        _ => target,
    };

    private static T Create<T>(object target)
    {
        T proxy = DispatchProxy.Create<T, NullAppender>();
        ((NullAppender)(object)proxy!)._target = target;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        object? result = method!.Invoke(_target, args);
        Type returned = method.ReturnType;
        return returned.IsGenericType && returned.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>) && !returned.GenericTypeArguments[0].IsValueType
            ? typeof(NullAppender).GetMethod(nameof(Append), BindingFlags.NonPublic | BindingFlags.Static)!
                .MakeGenericMethod(returned.GenericTypeArguments[0]).Invoke(null, [result])
            : result;
    }

    private static async IAsyncEnumerable<T?> Append<T>(IAsyncEnumerable<T> source) where T : class
    {
        await foreach (T item in source)
        {
            yield return item;
        }

        yield return null;
    }
}

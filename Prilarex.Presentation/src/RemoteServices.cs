using System.Reflection;
using System.Text.Json;
using Castle.DynamicProxy;
using Prilarex.Data;
using Prilarex.Data.Remote;

namespace Prilarex.Presentation;

/// <summary>
/// A counter's services: each one a class proxy over the service's own virtual methods, so the
/// screens call the same <c>SalesService</c> they call on the shop's own computer while the work
/// is done on the shop's server.
/// <para>The wire (see <see cref="Rpc"/>): every public method that returns a
/// <see cref="Task"/> is posted to <c>api/rpc/{service}/{method}</c> as a <see cref="RemoteCall"/>:
/// the names of the parameters that travel (<see cref="Rpc.WireParameters"/>, so the server can
/// tell overloads apart), their values as a JSON array in that order, the operation id
/// (<see cref="Rpc.OperationId"/>) and the hash of that array (<see cref="Rpc.Hash"/>), so a save
/// sent twice is done once and a reused id with other values is refused. The session and the
/// cancellation token never travel: the server supplies the session it signed in. The answer is
/// the method's result (<see cref="Rpc.ResultType"/>) as JSON; a refusal comes back as an
/// <see cref="RpcError"/>, which <see cref="ServerConnection"/> raises as the shop's own error.
/// </para>
/// Any other virtual method (a synchronous helper) runs here, as on the shop's own computer.
/// </summary>
public static class RemoteServices
{
    /// <summary>One generator for the app, so each service's proxy type is built once.</summary>
    static readonly ProxyGenerator Generator = new();

    /// <summary>
    /// A <typeparamref name="T"/> whose calls go to <paramref name="server"/>. The
    /// <paramref name="args"/> are the service's own constructor arguments (over a
    /// <see cref="NoDatabase"/>), so anything it does here rather than on the server fails
    /// plainly instead of opening a database.
    /// </summary>
    public static T Create<T>(ServerConnection server, params object[] args) where T : class =>
        (T)Generator.CreateClassProxy(typeof(T), args, new Forwarder(server, typeof(T).Name));

    /// <summary>What a counter posts for one call: see <see cref="RemoteServices"/>.</summary>
    /// <param name="Parameters">The names of the parameters that travel, in order.</param>
    /// <param name="Args">Their values, a JSON array in the same order.</param>
    /// <param name="OperationId">The call's idempotency key, when it has one.</param>
    /// <param name="BodyHash">The hash of <paramref name="Args"/> as sent.</param>
    public sealed record RemoteCall(IReadOnlyList<string> Parameters, JsonElement Args, string? OperationId, string BodyHash);

    /// <summary>The address a call of <paramref name="method"/> on <paramref name="service"/> is posted to.</summary>
    public static string Path(string service, string method) => $"api/rpc/{service}/{method}";

    /// <summary>
    /// Sends one call of <paramref name="method"/> with its full argument list (session and
    /// cancellation token included; they are left out here) and reads back
    /// <typeparamref name="T"/>.
    /// </summary>
    internal static async Task<T> CallAsync<T>(ServerConnection server, string service, MethodInfo method, object?[] arguments)
    {
        var (call, ct) = Wire(method, arguments);
        var answer = await server.PostAsync<JsonElement>(Path(service, method.Name), call, ct);
        try { return answer.Deserialize<T>(Rpc.Json)!; }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            server.Log?.Invoke($"Server {service}.{method.Name}: unreadable answer ({e.Message})");
            throw new ServerUnavailableException("The Melrotro Prilarex server's answer could not be read. Update this counter and the server to the same version.", true, e);
        }
    }

    /// <summary>Sends one call of a method that returns nothing.</summary>
    internal static Task SendAsync(ServerConnection server, string service, MethodInfo method, object?[] arguments)
    {
        var (call, ct) = Wire(method, arguments);
        return server.SendAsync(HttpMethod.Post, Path(service, method.Name), call, ct);
    }

    /// <summary>
    /// The call as it travels, and the caller's cancellation token, if it passed one. Each value
    /// is written as its parameter's declared type, so the server reads back what was meant.
    /// </summary>
    static (RemoteCall Call, CancellationToken Token) Wire(MethodInfo method, object?[] arguments)
    {
        var wire = Rpc.WireParameters(method);
        // A parameter's position is its place in the full argument list, so the values are picked in step.
        object?[] values = [.. wire.Select(p => arguments[p.Position])];
        var ct = method.GetParameters().Where(p => p.ParameterType == typeof(CancellationToken))
            .Select(p => (CancellationToken)arguments[p.Position]!).FirstOrDefault();
        var json = "[" + string.Join(",", wire.Select((p, i) => JsonSerializer.Serialize(values[i], p.ParameterType, Rpc.Json))) + "]";
        using var doc = JsonDocument.Parse(json);
        return (new RemoteCall([.. wire.Select(p => p.Name ?? "")], doc.RootElement.Clone(), Rpc.OperationId(method, values), Rpc.Hash(json)), ct);
    }

    /// <summary>Sends each awaited call of one service to the server.</summary>
    sealed class Forwarder(ServerConnection server, string service) : IInterceptor
    {
        static readonly MethodInfo Call = typeof(RemoteServices).GetMethod(nameof(CallAsync), BindingFlags.Static | BindingFlags.NonPublic)!;

        public void Intercept(IInvocation invocation)
        {
            var method = invocation.GetConcreteMethod();
            // Only the service's public awaited calls are its work; a synchronous helper or a
            // protected hook has nothing to ask the server and runs here as written.
            if (!method.IsPublic || !typeof(Task).IsAssignableFrom(method.ReturnType))
            {
                invocation.Proceed();
                return;
            }
            invocation.ReturnValue = Rpc.ResultType(method) is { } result
                ? Call.MakeGenericMethod(result).Invoke(null, [server, service, method, invocation.Arguments])
                : SendAsync(server, service, method, invocation.Arguments);
        }
    }

    /// <summary>
    /// The database factory of a counter, which holds none: every service's work is done on the
    /// server, so opening a database here is a call that was not forwarded, and says so.
    /// </summary>
    public sealed class NoDatabase() : DbFactory("")
    {
        public override PrilarexDb Create() =>
            throw new InvalidOperationException("This computer is a counter of the Melrotro Prilarex server and holds no shop data: this call must go to the server.");
    }
}

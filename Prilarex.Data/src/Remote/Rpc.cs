using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Prilarex.Core;
using Prilarex.Data.Services;

namespace Prilarex.Data.Remote;

/// <summary>
/// Shared helpers for remote calls: serializer options, the parameters that go on the wire,
/// operation ids and body hashes.
/// </summary>
public static class Rpc
{
    // IncludeFields is deliberate: a struct of fields with no properties would otherwise serialise as `{}`.
    public static readonly JsonSerializerOptions Json = Create(false);
    /// <summary>
    /// The same options, with the cost price left out — see <see cref="Services.CostRule"/>.
    /// </summary>
    public static readonly JsonSerializerOptions JsonWithoutCost = Create(true);
    private static JsonSerializerOptions Create(bool withoutCost)
    {
        // Copy the core options so that setting fields here leaves the shared instance unchanged.
        var options = new JsonSerializerOptions(Core.Json.Options)
        {
            IncludeFields = true,
            ReferenceHandler = ReferenceHandler.IgnoreCycles
        };
        if (withoutCost)
            options.TypeInfoResolver = (options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver()).WithAddedModifier(CostRule.LeaveOutCost);
        return options;
    }

    // Parameters that do not go on the wire.
    public static bool IsSession(ParameterInfo p) => p.ParameterType == typeof(Session);

    /// <summary>
    /// Session and CancellationToken are supplied on the receiving side. Argument arrays must
    /// follow this filtered order.
    /// </summary>
    public static ParameterInfo[] WireParameters(MethodInfo m)
        => [.. m.GetParameters().Where(p => !IsSession(p) && p.ParameterType != typeof(CancellationToken))];

    // The key is either a string argument named idempotencyKey or a string IdempotencyKey property
    // on one of the arguments.
    public static string? OperationId(MethodInfo m, object?[] wireArgs)
    {
        var wire = WireParameters(m);
        for (var i = 0; i < wire.Length; i++)
        {
            // The first match in parameter order wins. A parameter named idempotencyKey is matched
            // ignoring case, and a null argument still ends the search.
            if (wire[i].ParameterType == typeof(string) && string.Equals(wire[i].Name, "idempotencyKey", StringComparison.OrdinalIgnoreCase))
                return wireArgs[i] as string;
            // A null argument is skipped here. Only a property of type string counts.
            if (wireArgs[i] is { } carrier && carrier.GetType().GetProperty("IdempotencyKey") is { PropertyType: var pt } key && pt == typeof(string))
                return key.GetValue(carrier) as string;
        }
        return null;
    }

    /// <summary>
    /// Uppercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
    /// </summary>
    public static string Hash(string body) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body)));

    /// <summary>
    /// Only Task&lt;T&gt; yields T. A plain Task, a ValueTask or a synchronous return gives null.
    /// </summary>
    public static Type? ResultType(MethodInfo m) => m.ReturnType.IsGenericType && m.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
        ? m.ReturnType.GetGenericArguments()[0] : null;
}

public sealed record RpcError(string Error, string? Field = null, string Kind = "business", string? Code = null);

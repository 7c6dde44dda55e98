using System.Reflection;
using System.Text.Json.Serialization;

namespace Evlatia.Hermes.Tool.Discovery;

/// <summary>
/// Recursively walks the type graph of discovered [HermesMethod] signatures,
/// collecting all DTO types that need to be exposed to the native client.
/// </summary>
internal sealed class TypeGraphWalker
{
    private readonly HashSet<Type> _visited = [];
    private readonly List<Type> _discoveredTypes = [];

    /// <summary>All unique types discovered in the graph, in visiting order.</summary>
    public IReadOnlyList<Type> DiscoveredTypes => _discoveredTypes;

    public void Walk(Type type)
    {
        // Unwrapping first means wrappers are never recorded: Task<List<Order>> visits Order.
        type = UnwrapType(type);

        // Skip primitives and system types
        if (type.IsPrimitive || IsSystemPrimitive(type)) return;
        // Marked visited before recursing, so self-referencing DTOs terminate.
        if (!_visited.Add(type)) return; // already visited — cycle safe

        if (type.IsGenericType)
        {
            var ns = type.Namespace ?? "";
            // System generics such as Dictionary<string, Order> are not recorded, but their
            // arguments are, so Order is still found.
            if (ns.StartsWith("System"))
            {
                foreach (var arg in type.GetGenericArguments()) 
                    Walk(arg);
                return;
            }
        }

        // Skip framework types, ASP.NET Core's own (IActionResult, ActionResult…) among them
        var typeNamespace = type.Namespace ?? "";
        // Must stay after the generic branch, or arguments of System generics would never be
        // walked.
        if (typeNamespace.StartsWith("System") || typeNamespace.StartsWith("Microsoft.AspNetCore")) return;

        // Enums are terminal — no properties to walk
        if (type.IsEnum)
        {
            _discoveredTypes.Add(type);
            return;
        }
        if (!type.IsClass && !type.IsValueType && !type.IsInterface) return;

        // A type is recorded before the types it references, so it precedes them in
        // DiscoveredTypes.
        _discoveredTypes.Add(type);

        foreach (var prop in GetDtoProperties(type))
        {
            Walk(prop.PropertyType);
        }

        foreach (var nested in type.GetNestedTypes(BindingFlags.Public))
            Walk(nested);

        // For abstract types: find all concrete subclasses in the same assembly
        if (type.IsAbstract)
        {
            // Searches only the type's own assembly, non-public types included.
            var implementations = type.Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(type) && !t.IsAbstract);
            foreach (var impl in implementations)
                Walk(impl);
        }

        // Always walk base type to discover parent-class DTOs
        // Skip System.Object and System.ValueType
        if (type.BaseType is { } baseType && baseType.FullName is not ("System.Object" or "System.ValueType"))
            Walk(baseType);
    }

    /// <summary>The properties a DTO carries: public instance, readable and writable, not hidden by [JsonIgnore].</summary>
    internal static IEnumerable<PropertyInfo> GetDtoProperties(Type type) =>
        type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod(true) is not null && !IsJsonIgnored(p));

    private static bool IsJsonIgnored(PropertyInfo prop)
    {
        var attr = prop.CustomAttributes.FirstOrDefault(a =>
            a.AttributeType.FullName == "System.Text.Json.Serialization.JsonIgnoreAttribute");
        if (attr is null) return false;

        // Condition = JsonIgnoreCondition.Never (0) means the property stays visible
        foreach (var conditionArg in attr.NamedArguments)
        {
            // Only Always hides the property; other conditions keep it visible. The enum arrives
            // as its underlying integer in metadata, hence Convert.ToInt32.
            if (conditionArg.MemberName == "Condition")
                return Convert.ToInt32(conditionArg.TypedValue.Value) == (int)JsonIgnoreCondition.Always;
        }

        // [JsonIgnore] with default constructor (no condition) means always hidden
        return true;
    }

    /// <summary>
    /// Checked before the visited set is touched, so these types never enter it.
    /// </summary>
    private static bool IsSystemPrimitive(Type type) => type.FullName is
        "System.String" or "System.Object" or
        "System.UInt16" or "System.UInt32" or "System.UInt64" or
        "System.Decimal" or "System.DateTime" or "System.DateOnly" or
        "System.TimeOnly" or "System.DateTimeOffset" or "System.Guid" or
        "System.Void" or "System.SByte";

    /// <summary>Unwraps Task&lt;T&gt;, ValueTask&lt;T&gt;, IEnumerable&lt;T&gt; etc. to the T.</summary>
    private static Type UnwrapType(Type type)
    {
        // Task<T>, ValueTask<T>
        if (type.IsGenericType)
        {
            var def = type.GetGenericTypeDefinition().FullName;
            // Nullable is unwrapped too, so int? resolves to Int32 and is skipped as primitive.
            if (def is "System.Threading.Tasks.Task`1" or "System.Threading.Tasks.ValueTask`1" or "System.Nullable`1")
                return UnwrapType(type.GetGenericArguments()[0]);

            // ActionResult<T>
            if (def == "Microsoft.AspNetCore.Mvc.ActionResult`1")
                return UnwrapType(type.GetGenericArguments()[0]);

            // Collections: IEnumerable<T>, List<T>, IList<T>, ICollection<T>, etc.
            if (def is "System.Collections.Generic.IEnumerable`1"
                    or "System.Collections.Generic.ICollection`1"
                    or "System.Collections.Generic.IReadOnlyList`1"
                    or "System.Collections.Generic.IReadOnlyCollection`1"
                    or "System.Collections.Generic.List`1"
                    or "System.Collections.Generic.ISet`1"
                    or "System.Collections.Generic.IList`1"
                    or "System.Collections.Generic.Queue`1"
                    or "System.Collections.Generic.Stack`1"
                    or "System.Collections.Generic.HashSet`1"
                    or "System.Collections.Generic.SortedSet`1"
                    or "System.Collections.Generic.IReadOnlySet`1"
                    or "System.Collections.Generic.LinkedList`1")
                return UnwrapType(type.GetGenericArguments()[0]);

            // IAsyncEnumerable<T>
            if (def?.Contains("IAsyncEnumerable") == true)
                return UnwrapType(type.GetGenericArguments()[0]);
        }

        // Arrays unwrap to their element recursively: Order[][] gives Order.
        if (type.IsArray) return UnwrapType(type.GetElementType()!);

        return type;
    }
}

/*
 * Gives each discovered type a client name that is unique within the list it was built from. Types
 * are grouped by base name, and a group with more than one type is prefixed with more and more
 * trailing namespace segments until the names differ. After ten levels, the whole namespace is
 * used instead. The constructor does all of the resolving, so GetClientName is only a lookup.
 */
namespace Evlatia.Hermes.Tool.Discovery;

/// <summary>
/// Assigns each discovered type a unique client name. Types whose base names collide
/// are prefixed with namespace segments until the names are unique.
/// </summary>
internal sealed class TypeNameResolver
{
    private readonly Dictionary<Type, string> _resolvedNames = [];

    public TypeNameResolver(IReadOnlyList<Type> discoveredTypes)
    {
        Resolve(discoveredTypes);
    }

    /// <summary>
    /// A type that was not in the constructor's list is not stored, so it gets its plain base name,
    /// with no disambiguation.
    /// </summary>
    public string GetClientName(Type type) =>
        _resolvedNames.TryGetValue(type, out var name) ? name : GetBaseName(type);

    private void Resolve(IReadOnlyList<Type> types)
    {
        var nameGroups = types
            .GroupBy(GetBaseName)
            .ToList();

        foreach (var group in nameGroups)
        {
            if (group.Count() == 1)
                _resolvedNames[group.First()] = GetBaseName(group.First());
            else
                Disambiguate(group.ToList());
        }
    }

    /// <summary>Adds namespace segments until all names in the group are unique.</summary>
    private void Disambiguate(List<Type> types)
    {
        var depth = 1;
        // Prefixes are tried with one to ten trailing namespace segments; the first depth at which
        // every name is distinct is used for the whole group.
        while (depth <= 10)
        {
            var candidates = types.Select(t => (Type: t, Name: GetPrefixedName(t, depth))).ToList();
            if (candidates.Select(c => c.Name).Distinct().Count() == candidates.Count)
            {
                foreach (var (type, name) in candidates)
                    _resolvedNames[type] = name;
                return;
            }
            depth++;
        }
        // Fallback: full namespace prefix with dots removed
        foreach (var type in types)
            _resolvedNames[type] = (type.Namespace ?? "").Replace(".", "") + GetBaseName(type);
    }

    /// <summary>
    /// A nested type carries its declaring types' names, so Outer.Inner becomes "OuterInner".
    /// </summary>
    internal static string GetBaseName(Type type) =>
        type.DeclaringType is null
            ? GetSimpleName(type)
            : GetBaseName(type.DeclaringType) + GetSimpleName(type);

    private static string GetSimpleName(Type type)
    {
        if (type.IsGenericType)
        {
            var baseName = type.Name;
            var tickIdx = baseName.IndexOf('`');
            var cleanName = tickIdx >= 0 ? baseName[..tickIdx] : baseName;
            // Type arguments are named recursively, so Dictionary<string, Foo> becomes
            // "DictionaryOfStringAndFoo".
            var args = type.GetGenericArguments().Select(GetBaseName);
            return $"{cleanName}Of{string.Join("And", args)}";
        }
        return type.Name;
    }

    private static string GetPrefixedName(Type type, int depth)
    {
        var name = GetBaseName(type);
        var segments = (type.Namespace ?? "").Split('.');
        // For namespace "A.B.C" at depth 2, the prefix is "BC"; a depth larger than the number of
        // segments uses all of them.
        return string.Concat(segments.Skip(Math.Max(0, segments.Length - depth)).Take(depth)) + name;
    }
}

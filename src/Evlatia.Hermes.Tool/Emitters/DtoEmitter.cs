using System.Reflection;
using System.Text;
using Evlatia.Hermes.Tool.Discovery;

namespace Evlatia.Hermes.Tool.Emitters;

internal static class DtoEmitter
{
    private static readonly Dictionary<string, string> Keywords = new()
    {
        ["System.Boolean"] = "bool", ["System.Byte"] = "byte", ["System.SByte"] = "sbyte",
        ["System.Char"] = "char", ["System.Int16"] = "short", ["System.UInt16"] = "ushort",
        ["System.Int32"] = "int", ["System.UInt32"] = "uint", ["System.Int64"] = "long",
        ["System.UInt64"] = "ulong", ["System.Single"] = "float", ["System.Double"] = "double",
        ["System.Decimal"] = "decimal", ["System.String"] = "string", ["System.Object"] = "object",
        ["System.Void"] = "void",
    };

    private static readonly HashSet<string> ReservedWords =
    [
        "abstract", "as", "base", "bool", "break", "byte", "case", "catch", "char", "checked",
        "class", "const", "continue", "decimal", "default", "delegate", "do", "double", "else",
        "enum", "event", "explicit", "extern", "false", "finally", "fixed", "float", "for",
        "foreach", "goto", "if", "implicit", "in", "int", "interface", "internal", "is", "lock",
        "long", "namespace", "new", "null", "object", "operator", "out", "override", "params",
        "private", "protected", "public", "readonly", "ref", "return", "sbyte", "sealed", "short",
        "sizeof", "stackalloc", "static", "string", "struct", "switch", "this", "throw", "true",
        "try", "typeof", "uint", "ulong", "unchecked", "unsafe", "ushort", "using", "virtual",
        "void", "volatile", "while",
    ];

    /// <summary>
    /// Returns the C# text that names <paramref name="type"/> in the generated files. Framework types keep
    /// their own names; every other type is named by <paramref name="resolve"/>.
    /// </summary>
    public static string MapTypeName(Type type, Func<Type, string> resolve)
    {
        if (Keywords.TryGetValue(type.FullName ?? "", out var keyword)) return keyword;
        if (type.IsArray) return MapTypeName(type.GetElementType()!, resolve) + "[]";
        if (!(type.Namespace ?? "").StartsWith("System")) return resolve(type);
        var prefix = type.Namespace is "System" or "System.Collections.Generic" ? "" : $"global::{type.Namespace}.";
        if (!type.IsGenericType) return prefix + type.Name;

        var args = type.GetGenericArguments().Select(a => MapTypeName(a, resolve)).ToList();
        if (type.GetGenericTypeDefinition().FullName == "System.Nullable`1") return args[0] + "?";

        var name = type.Name[..type.Name.IndexOf('`')];
        return $"{prefix}{name}<{string.Join(", ", args)}>";
    }

    /// <summary>Prefixes a C# keyword with @ so that it can stand as an identifier.</summary>
    public static string EscapeIdentifier(string? name) =>
        name is not null && ReservedWords.Contains(name) ? "@" + name : name ?? "";
}

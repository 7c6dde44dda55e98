/*
 * Builds the text of a project file for generated client code, one line at a time, and references
 * the client library either as a local project or as a package whose version is left floating.
 */
using System.Text;

namespace Evlatia.Hermes.Tool.Emitters;

internal static class ProjectFileEmitter
{
    /// <summary>
    /// Generates a minimal .csproj file for the generated client assembly.
    /// </summary>
    public static string Emit(string targetNamespace, string? clientProjectRef = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<Project Sdk=\"Microsoft.NET.Sdk\">");
        sb.AppendLine();
        sb.AppendLine("    <PropertyGroup>");
        sb.AppendLine("        <TargetFramework>net10.0</TargetFramework>");
        sb.AppendLine("        <Nullable>enable</Nullable>");
        sb.AppendLine("        <LangVersion>latest</LangVersion>");
        sb.AppendLine($"        <RootNamespace>{targetNamespace}</RootNamespace>");
        sb.AppendLine("    </PropertyGroup>");
        sb.AppendLine();
        sb.AppendLine("    <ItemGroup>");

        // Only null selects the package reference; any other value is written as the project path
        // exactly as given.
        if (clientProjectRef is not null)
        {
            sb.AppendLine($"        <ProjectReference Include=\"{clientProjectRef}\" />");
        }
        else
        {
            // The "*" version lets restore pick the newest available version.
            sb.AppendLine("        <PackageReference Include=\"Evlatia.Hermes.Client\" Version=\"*\" />");
        }

        sb.AppendLine("    </ItemGroup>");
        sb.AppendLine();
        sb.AppendLine("</Project>");

        // AppendLine ends each line with Environment.NewLine, so line endings follow the machine
        // that runs the tool.
        return sb.ToString();
    }
}

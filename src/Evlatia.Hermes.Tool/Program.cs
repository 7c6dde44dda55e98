/*
 * Generates client code from a compiled server assembly, reading its types through a
 * MetadataLoadContext so none of its code runs. Discovery collects hub methods, client-contract
 * methods and HTTP actions. The walker then visits every parameter and return type of those
 * methods to gather the model types. A name resolver built from those models is shared by the
 * emitters, which render the models, the hub client, the HTTP client and a project file. Main
 * returns 0 after writing the files, or 1 when the arguments are bad or the assembly is missing.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Evlatia.Hermes.Tool.Discovery;
using Evlatia.Hermes.Tool.Emitters;

namespace Evlatia.Hermes.Tool;

internal static class Program
{
    private const string Usage =
        "usage: Evlatia.Hermes.Tool <server.dll> --output <folder> --namespace <Ns> [--name <Name>] [--client-project <Evlatia.Hermes.Client.csproj>]";

    public static int Main(string[] args)
    {
        string? assemblyPath = null;
        var options = new Dictionary<string, string>();
        // Each of the four options takes the next argument as its value, and a repeated option
        // keeps its last value. The first argument not starting with "--" is the assembly.
        // Anything else fails: a second positional argument, an unknown option, or an option given
        // last with no value. For example, "--output" as the final argument fails the i + 1 check
        // and then, since it starts with "--", reaches Fail.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] is "--output" or "--namespace" or "--name" or "--client-project" && i + 1 < args.Length)
                options[args[i]] = args[++i];
            else if (assemblyPath is null && !args[i].StartsWith("--"))
                assemblyPath = args[i];
            else
                return Fail(Usage);
        }

        // These checks come before any file or folder is touched, so a failed call leaves the
        // output folder uncreated.
        if (assemblyPath is null || !options.TryGetValue("--output", out var output) ||
            !options.TryGetValue("--namespace", out var targetNamespace))
            return Fail(Usage);
        if (!File.Exists(assemblyPath))
            return Fail($"error: assembly not found: {assemblyPath}");

        // With the default name the clients go to HermesClient.cs and HermesHttpClient.cs.
        var name = options.GetValueOrDefault("--name", "Hermes");
        var clientProject = options.GetValueOrDefault("--client-project");

        // The resolver needs every assembly the input may reference. The context is disposed only
        // when Main ends, after the emitters have finished using the types it loaded.
        using var context = new MetadataLoadContext(new PathAssemblyResolver(AssemblyPaths(assemblyPath)));
        var discovery = new AssemblyDiscovery();
        discovery.Discover(context.LoadFromAssemblyPath(Path.GetFullPath(assemblyPath)));

        var walker = new TypeGraphWalker();
        // Parameters that HttpClientEmitter.IsServiceType reports are left out, so they are not
        // walked as models. Each method adds its parameter types followed by its return type.
        var signatureTypes = discovery.HermesMethods.SelectMany(m => Signature(m.Parameters, m.ReturnType))
            .Concat(discovery.ClientMethods.SelectMany(m => Signature(m.Parameters, m.ReturnType)))
            .Concat(discovery.HttpMethods.SelectMany(m =>
                Signature(m.Parameters.Where(p => !HttpClientEmitter.IsServiceType(p)), m.ReturnType)));
        foreach (var type in signatureTypes)
            walker.Walk(type);
        // The resolver is built from the full set of discovered models, so it can see every simple
        // name at once when it names each type.
        var resolver = new TypeNameResolver(walker.DiscoveredTypes);

        // The path is made relative to the output folder, where the project file is written. When
        // no client project is given it stays null, and the project file then takes a package
        // reference instead.
        var projectReference = clientProject is null
            ? null
            : Path.GetRelativePath(Path.GetFullPath(output), Path.GetFullPath(clientProject));
        // All four texts are generated before the folder is created. With the default name and
        // namespace Sample.Client the keys are Models.cs, HermesClient.cs, HermesHttpClient.cs and
        // Sample.Client.csproj.
        var files = new Dictionary<string, string>
        {
            ["Models.cs"] = DtoEmitter.Emit(targetNamespace, walker.DiscoveredTypes, resolver),
            [$"{name}Client.cs"] = HubClientEmitter.Emit($"{name}Client", targetNamespace,
                discovery.HermesMethods, discovery.ClientMethods, resolver),
            [$"{name}HttpClient.cs"] = HttpClientEmitter.Emit($"{name}HttpClient", targetNamespace,
                discovery.HttpMethods, resolver),
            [$"{targetNamespace}.csproj"] = ProjectFileEmitter.Emit(targetNamespace, projectReference),
        };

        // Creating an existing folder does nothing, and WriteAllText replaces files of the same
        // name.
        Directory.CreateDirectory(output);
        foreach (var (file, text) in files)
            File.WriteAllText(Path.Combine(output, file), text);

        Console.WriteLine($"Found {discovery.HermesMethods.Count} Hermes methods, {discovery.ClientMethods.Count} client methods, " +
                          $"{discovery.HttpMethods.Count} HTTP methods and {walker.DiscoveredTypes.Count} models; " +
                          $"wrote {string.Join(", ", files.Keys)} to {output}");
        return 0;
    }

    /// <summary>
    /// The runtime's assemblies, the ASP.NET Core shared framework of the same version beside it,
    /// and the assemblies beside the input.
    /// </summary>
    private static IEnumerable<string> AssemblyPaths(string assemblyPath)
    {
        // The runtime directory sits at shared/Microsoft.NETCore.App/<version>/. Going up two
        // levels and into Microsoft.AspNetCore.App/<same folder name> finds the ASP.NET Core
        // framework. The trailing separator is trimmed first, because GetFileName would otherwise
        // return an empty name.
        var runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
        var aspNetDirectory = Path.Combine(runtimeDirectory, "..", "..", "Microsoft.AspNetCore.App",
            Path.GetFileName(Path.TrimEndingDirectorySeparator(runtimeDirectory)));
        var inputDirectory = Path.GetDirectoryName(Path.GetFullPath(assemblyPath))!;

        // Directories that don't exist are skipped, so a machine without the ASP.NET Core shared
        // framework still gets the runtime and input assemblies.
        return new[] { runtimeDirectory, aspNetDirectory, inputDirectory }
            .Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "*.dll"));
    }

    private static IEnumerable<Type> Signature(IEnumerable<ParameterInfo> parameters, Type returnType) =>
        parameters.Select(p => p.ParameterType).Append(returnType);

    /// <summary>
    /// Writes to standard error and gives the exit code 1 that Main returns.
    /// </summary>
    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}

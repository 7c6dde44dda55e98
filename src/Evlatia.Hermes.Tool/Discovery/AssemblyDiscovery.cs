/*
 * Discover scans every exported type of an assembly and runs three independent scans on each one,
 * appending the results to the four public collections. The collections are never cleared, so
 * calling Discover for several assemblies accumulates their results. Attributes and framework
 * types are recognized by comparing full-name strings, not by type identity. Only ClientInterfaces
 * deduplicates, which keeps a contract interface's methods from being listed again when it is
 * injected in more than one place.
 */
using System.Reflection;

namespace Evlatia.Hermes.Tool.Discovery;

/// <summary>
/// Uses MetadataLoadContext to inspect assemblies WITHOUT loading their code.
/// Discovers [HermesMethod] attributes, HermesClients&lt;T&gt; constructor parameters, and [ApiController] routes.
/// </summary>
internal sealed class AssemblyDiscovery
{
    /// <summary>
    /// Holds one entry per [HermesMethod]-marked method, in the order types and methods were
    /// enumerated.
    /// </summary>
    public List<HermesMethodDescriptor> HermesMethods { get; } = [];
    public List<ClientMethodDescriptor> ClientMethods { get; } = [];
    public List<HttpMethodDescriptor> HttpMethods { get; } = [];
    /// <summary>
    /// Lets DiscoverClientContracts expand each contract interface only once across every type and
    /// assembly scanned.
    /// </summary>
    public HashSet<Type> ClientInterfaces { get; } = [];

    public void Discover(Assembly assembly)
    {
        // Exported types are the public ones visible outside the assembly, including public types
        // nested in them, so internal types are never scanned.
        var types = assembly.GetExportedTypes();

        foreach (var type in types)
        {
            DiscoverHermesMethods(type);
            DiscoverClientContracts(type);
            DiscoverHttpMethods(type);
        }
    }

    // -----------------------------------------------------------------
    // [HermesMethod] methods — from interfaces, classes, controllers
    // -----------------------------------------------------------------
    
    private const string HermesMethodAttributeName = "Evlatia.Hermes.Core.Attributes.HermesMethodAttribute";
    private const string ApiControllerAttributeName =
        "Microsoft.AspNetCore.Mvc.ApiControllerAttribute";

    /// <summary>
    /// Only public instance methods declared directly on the type are checked, and only those
    /// carrying the attribute produce a descriptor.
    /// </summary>
    private void DiscoverHermesMethods(Type type)
    {
        // We only use DeclaredOnly to avoid finding inherited methods 
        // twice at different levels of the type hierarchy.
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            // Match by full name, since the attribute type lives in the inspected assembly's context
            var attr = method.CustomAttributes.FirstOrDefault(a => 
                a.AttributeType.FullName == HermesMethodAttributeName);
            
            if (attr == null) continue;

            string? explicitMethodName = null;
            // A string first constructor argument overrides the wire name; an attribute without
            // arguments falls back to the generated name below.
            if (attr.ConstructorArguments.Count > 0 && attr.ConstructorArguments[0].Value is string str)
                explicitMethodName = str;

            var typeNamespace = type.Namespace ?? "";
            // For example, method Send on type IChat in namespace App.Api gets the wire name
            // "App.Api.IChat.Send".
            var methodName = explicitMethodName ?? $"{typeNamespace}.{type.Name}.{method.Name}";

            var returnType = method.ReturnType;
            // Matches both Task and Task<T> by prefix; ValueTask does not start with this prefix,
            // so it yields false.
            var isTask = returnType.FullName?.StartsWith("System.Threading.Tasks.Task") == true;
            // A substring test, so any return type whose full name mentions IAsyncEnumerable,
            // including a Task wrapping one, counts as a stream.
            var isStream = returnType.FullName?.Contains("IAsyncEnumerable") == true;

            HermesMethods.Add(new HermesMethodDescriptor(
                WireName: methodName,
                MethodName: method.Name,
                HandlerInterfaceName: type.Name,
                Parameters: method.GetParameters()
                    .Where(p => p.ParameterType.FullName != "System.Threading.CancellationToken")
                    .ToArray(),
                ReturnType: returnType,
                IsAsyncTask: isTask,
                IsStream: isStream
            ));
        }
    }

    // -----------------------------------------------------------------
    // Client Contracts — from HermesClients<T> constructor params
    // -----------------------------------------------------------------
    
    private const string HermesClientsTypeName = "Evlatia.Hermes.Server.Clients.HermesClients`1";

    /// <summary>
    /// Contract interfaces are found indirectly, through a HermesClients&lt;T&gt; parameter in any
    /// public constructor of any exported type.
    /// </summary>
    private void DiscoverClientContracts(Type type)
    {
        foreach (var ctor in type.GetConstructors())
        {
            foreach (var param in ctor.GetParameters())
            {
                if (!param.ParameterType.IsGenericType) continue;
                if (param.ParameterType.GetGenericTypeDefinition().FullName != HermesClientsTypeName)
                    continue;

                // HermesClients`1 has exactly one type argument, so index 0 is always the
                // contract; a non-interface argument is skipped.
                var contractType = param.ParameterType.GetGenericArguments()[0];
                if (!contractType.IsInterface) continue;

                // Add returns false for an interface that has already been seen, so its methods
                // are never added twice.
                if (!ClientInterfaces.Add(contractType)) continue;

                // On an interface type, GetMethods returns only the members that interface
                // declares, not those of interfaces it extends.
                foreach (var method in contractType.GetMethods())
                {
                    var ret = method.ReturnType;
                    var retName = ret.FullName ?? "";

                    // Order matters: the stream test runs first. IAsyncEnumerable<int> gives
                    // Stream, Task<string> gives Request, and Task or void gives Notification.
                    var kind = retName switch
                    {
                        _ when retName.Contains("IAsyncEnumerable")             => ClientMethodKind.Stream,
                        _ when ret.IsGenericType && retName.StartsWith("System.Threading.Tasks.Task`1") => ClientMethodKind.Request,
                        _                                                       => ClientMethodKind.Notification,
                    };

                    ClientMethods.Add(new ClientMethodDescriptor(
                        MethodName: method.Name,
                        InterfaceName: contractType.Name,
                        Parameters: method.GetParameters()
                            .Where(p => p.ParameterType.FullName != "System.Threading.CancellationToken")
                            .ToArray(),
                        ReturnType: ret,
                        Kind: kind
                    ));
                }
            }
        }
    }

    // -----------------------------------------------------------------
    // ASP.NET controllers — [ApiController] with attribute routing
    // -----------------------------------------------------------------
    
    private void DiscoverHttpMethods(Type type)
    {
        // 1. Controller detection: Must be decorated with [ApiController]
        if (!type.CustomAttributes.Any(a => a.AttributeType.FullName == ApiControllerAttributeName))
            return;

        // 2. Base Route: Search for [Route("...")]
        var routeAttr = type.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == "Microsoft.AspNetCore.Mvc.RouteAttribute");
        // Without a [Route] attribute, or without a string argument, the default typed argument
        // has a null Value, so the base route becomes empty.
        string baseRoute = routeAttr?.ConstructorArguments.FirstOrDefault().Value as string ?? "";
        
        // Handle the common .NET convention of [controller] -> Type Name
        baseRoute = baseRoute.Replace("[controller]", type.Name.Replace("Controller", ""), StringComparison.OrdinalIgnoreCase);

        // For example, UsersController with [Route("api/[controller]")] has the base route
        // "api/Users"; an [HttpGet("{id}")] method then maps to "api/Users/{id}".
        foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            var httpMethodTuple = FindHttpMethodAttribute(method);
            if (httpMethodTuple == null) continue;

            var (httpMethod, routePart) = httpMethodTuple.Value;

            // 3. Combine Routes (an empty method route uses the base route)
            var fullRoute = string.IsNullOrEmpty(routePart) 
                ? baseRoute 
                : baseRoute + "/" + routePart;

            // Unlike the other two scans, the parameters here keep any CancellationToken.
            HttpMethods.Add(new HttpMethodDescriptor(
                method.Name, 
                type.Name, 
                httpMethod, 
                fullRoute, 
                method.GetParameters(), 
                method.ReturnType
            ));
        }
    }

    /// <summary>
    /// Returns the verb and route of the first recognized verb attribute in declaration order, or
    /// null when the method has none; the route is null when the attribute has no string argument.
    /// </summary>
    private static (string HttpMethod, string? Route)? FindHttpMethodAttribute(MethodInfo method)
    {
        foreach (var attr in method.CustomAttributes)
        {
            var name = attr.AttributeType.FullName;
            var route = attr.ConstructorArguments.FirstOrDefault().Value as string;

            if (name == "Microsoft.AspNetCore.Mvc.HttpGetAttribute")    return ("GET", route);
            if (name == "Microsoft.AspNetCore.Mvc.HttpPostAttribute")   return ("POST", route);
            if (name == "Microsoft.AspNetCore.Mvc.HttpPutAttribute")    return ("PUT", route);
            if (name == "Microsoft.AspNetCore.Mvc.HttpDeleteAttribute") return ("DELETE", route);
            if (name == "Microsoft.AspNetCore.Mvc.HttpPatchAttribute")  return ("PATCH", route);
        }
        return null;
    }
}

/*
 * Record that carries one discovered controller action: its name, controller, HTTP verb, route,
 * parameters and return type.
 */
using System.Reflection;

namespace Evlatia.Hermes.Tool.Discovery;

internal sealed record HttpMethodDescriptor(
    string MethodName,
    string ControllerName,
    string HttpMethod,
    string Route,
    ParameterInfo[] Parameters,
    Type ReturnType);

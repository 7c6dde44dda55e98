/*
 * Record that carries one discovered hub method: wire name, C# name, handler interface, signature,
 * and async and streaming flags.
 */
using System.Reflection;

namespace Evlatia.Hermes.Tool.Discovery;

internal sealed record HermesMethodDescriptor(
    string WireName,
    string MethodName,
    string HandlerInterfaceName,
    ParameterInfo[] Parameters,
    Type ReturnType,
    bool IsAsyncTask,
    bool IsStream);

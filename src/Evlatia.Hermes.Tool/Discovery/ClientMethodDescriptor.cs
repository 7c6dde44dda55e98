/*
 * Record that carries one discovered client-contract method: its name, interface, parameters,
 * return type and kind.
 */
using System.Reflection;

namespace Evlatia.Hermes.Tool.Discovery;

internal sealed record ClientMethodDescriptor(
    string MethodName,
    string InterfaceName,
    ParameterInfo[] Parameters,
    Type ReturnType,
    ClientMethodKind Kind);

// Stand-ins for the two Evlatia.Hermes server types that the tool's discovery matches by full name.
// The real server libraries can't be had here; these carry no behaviour.

namespace Evlatia.Hermes.Core.Attributes
{
    /// <summary>Marks a method that clients call; the name, if given, is the wire name.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class HermesMethodAttribute(string? name = null) : Attribute
    {
        public string? Name { get; } = name;
    }
}

namespace Evlatia.Hermes.Server.Clients
{
    /// <summary>Handed to a hub's constructor: the way the server calls the contract <typeparamref name="T"/> on its clients.</summary>
    public sealed class HermesClients<T> where T : class;
}

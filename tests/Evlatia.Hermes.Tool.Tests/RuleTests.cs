/*
 * Calls the name resolver and the emitters directly on small types declared below, with no
 * assembly loading. The two Address classes sit in separate namespaces so that their simple names
 * collide.
 */
using Evlatia.Hermes.Tool.Discovery;
using Evlatia.Hermes.Tool.Emitters;

namespace Evlatia.Hermes.Tool.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Resolver_PrefixesNamespaceSegmentsOnlyWhereNamesCollide()
        {
            // Only the two Address types share a simple name, so only they get their last
            // namespace segment as a prefix. Line stays unchanged.
            var resolver = new TypeNameResolver([typeof(Billing.Address), typeof(Shipping.Address), typeof(Line)]);

            Assert.Equal("BillingAddress", resolver.GetClientName(typeof(Billing.Address)));
            Assert.Equal("ShippingAddress", resolver.GetClientName(typeof(Shipping.Address)));
            Assert.Equal("Line", resolver.GetClientName(typeof(Line)));
        }

        [Fact]
        public void MapTypeName_UsesKeywordsFrameworkNamesAndTheResolverForTheRest()
        {
            // The local function feeds the resolver's naming into MapTypeName. Types the resolver
            // knows come out as LineNote and PageOfLine.
            var resolver = new TypeNameResolver([typeof(Line), typeof(Line.Note), typeof(Page<Line>)]);
            string Map(Type type) => DtoEmitter.MapTypeName(type, resolver.GetClientName);

            Assert.Equal("int", Map(typeof(int)));
            Assert.Equal("string", Map(typeof(string)));
            Assert.Equal("decimal?", Map(typeof(decimal?)));
            Assert.Equal("Line[]", Map(typeof(Line[])));
            Assert.Equal("List<Line>", Map(typeof(List<Line>)));
            Assert.Equal("Dictionary<string, int>", Map(typeof(Dictionary<string, int>)));
            Assert.Equal("IEnumerable<PageOfLine>", Map(typeof(IEnumerable<Page<Line>>)));
            Assert.Equal("LineNote", Map(typeof(Line.Note)));
            Assert.Equal("DateTime?", Map(typeof(DateTime?)));
            // JsonElement is not among the resolver's types and comes out fully qualified with
            // global::.
            Assert.Equal("global::System.Text.Json.JsonElement", Map(typeof(System.Text.Json.JsonElement)));
        }

        [Fact]
        public void ProjectFile_ReferencesTheClientPackageWithoutAClientProject()
        {
            // The overload without a project path produces a package reference.
            Assert.Contains("<PackageReference Include=\"Evlatia.Hermes.Client\"", ProjectFileEmitter.Emit("Sample.Client"));
        }

        [Fact]
        public void EscapeIdentifier_PrefixesOnlyKeywords()
        {
            // Escaping is case-sensitive: only the lowercase keyword gets the @ prefix.
            Assert.Equal("@event", DtoEmitter.EscapeIdentifier("event"));
            Assert.Equal("Event", DtoEmitter.EscapeIdentifier("Event"));
        }
    }

    /// <summary>
    /// These types have no members because the tests only compare their mapped names.
    /// </summary>
    public class Line
    {
        public class Note;
    }

    public class Page<T>;
}

namespace Evlatia.Hermes.Tool.Tests.Billing
{
    public class Address;
}

namespace Evlatia.Hermes.Tool.Tests.Shipping
{
    public class Address;
}

/*
 * Runs the tool end to end and checks its output. The class fixture calls Program.Main once on
 * SampleServer.dll, writing into a fresh temporary folder. The tests then search the generated
 * files for exact code strings and compile the output with dotnet build. xUnit shares the one
 * fixture across all tests in the class and disposes it afterwards, which deletes the folder. A
 * separate test checks that bad arguments fail without creating a folder.
 */
using System.Diagnostics;

namespace Evlatia.Hermes.Tool.Tests;

/// <summary>Runs the tool once, as a user does, on the sample server beside the tests.</summary>
public sealed class GeneratedClient : IDisposable
{
    /// <summary>
    /// SampleServer.dll is expected in the test output directory next to the test assembly.
    /// </summary>
    public static readonly string SampleServer = Path.Combine(AppContext.BaseDirectory, "SampleServer.dll");

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so each fixture writes into its own new
    /// folder.
    /// </summary>
    public string Output { get; } = Path.Combine(Path.GetTempPath(), "hermes-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The exit code is stored rather than asserted here. Only the first test checks it, so a
    /// failed run shows as assertion failures on missing files.
    /// </summary>
    public int ExitCode { get; }

    public GeneratedClient()
    {
        // In the usual bin/<configuration>/<framework> output layout, five levels up from the base
        // directory reaches the folder that holds both tests and stubs.
        var stubs = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "stubs");
        ExitCode = Program.Main([SampleServer, "--output", Output, "--namespace", "Sample.Client",
            "--client-project", Path.Combine(stubs, "Evlatia.Hermes.Client", "Evlatia.Hermes.Client.csproj")]);
    }

    /// <summary>
    /// Throws if the tool did not write the file, so a missing file fails the test that reads it.
    /// </summary>
    public string Read(string file) => File.ReadAllText(Path.Combine(Output, file));

    /// <summary>
    /// Deletes recursively. This throws if the folder was never created, for example when Main
    /// failed before writing.
    /// </summary>
    public void Dispose() => Directory.Delete(Output, true);
}

public class GeneratorTests(GeneratedClient client) : IClassFixture<GeneratedClient>
{
    [Fact]
    public void HubClient_SendsWireNamesFromMethodsNamedInCSharp()
    {
        Assert.Equal(0, client.ExitCode);
        var hub = client.Read("HermesClient.cs");

        Assert.Contains("public async Task<Order> GetOrderAsync(int id, CancellationToken cancellationToken = default)", hub);
        // A single parameter is serialized on its own. The default wire name is the hub's full
        // type name plus the method name.
        Assert.Contains("InvokeAsync(\"Sample.OrderHub.GetOrder\", SerializePayload(id), cancellationToken)", hub);
        Assert.Contains("public async Task PlaceOrderAsync(Order order, string note, CancellationToken cancellationToken = default)", hub);
        // With several parameters the payload becomes an anonymous object with PascalCase member
        // names, and the CancellationToken is left out. The attribute's name replaces the default
        // wire name.
        Assert.Contains("InvokeAsync(\"orders.place\", SerializePayload(new { Order = order, Note = note }), cancellationToken)", hub);
        // Page<Order> is renamed to PageOfOrder in the generated code.
        Assert.Contains("public async Task<PageOfOrder> ListOrdersAsync(int page,", hub);
        Assert.Contains("public async IAsyncEnumerable<Order> WatchOrdersAsync(OrderStatus status,", hub);
        Assert.Contains("Method = \"Sample.OrderHub.WatchOrders\",", hub);
    }

    [Fact]
    public void HubClient_TurnsTheServerToClientContractIntoEventsAndHandlers()
    {
        var hub = client.Read("HermesClient.cs");

        // Server-to-client calls that return only Task become events: none, one, or several
        // parameters give Action, Action<T> or a tuple. Calls returning a value or a stream become
        // abstract On…Async handlers, which is why the class is abstract. The dispatch case labels
        // use the interface name and method name.
        Assert.Contains("public abstract class HermesClient : HermesClientBase", hub);
        Assert.Contains("public event Action? Refreshed;", hub);
        Assert.Contains("public event Action<Order>? OrderShipped;", hub);
        Assert.Contains("public event Action<(int done, int total)>? Progress;", hub);
        Assert.Contains("case \"IOrderClient.Progress\":", hub);
        Assert.Contains("protected abstract Task<bool> OnConfirmAsync(string question, CancellationToken cancellationToken);", hub);
        Assert.Contains("protected abstract IAsyncEnumerable<Line> OnScanShelfAsync(int shelf, CancellationToken cancellationToken);", hub);
    }

    [Fact]
    public void HttpClient_CallsEachControllerActionOnItsRoute()
    {
        var http = client.Read("HermesHttpClient.cs");

        // The route "api/[controller]" becomes "api/Orders" with the Controller suffix dropped. A
        // route with {id} becomes an interpolated string, and a body parameter such as order is
        // passed to the JSON send methods.
        Assert.Contains("public async Task<IEnumerable<Order>> GetAllAsync(CancellationToken cancellationToken = default)", http);
        Assert.Contains("Http.GetAsync(\"api/Orders\", cancellationToken)", http);
        Assert.Contains("public async Task<Order> GetAsync(int id,", http);
        Assert.Contains("Http.GetAsync($\"api/Orders/{id}\", cancellationToken)", http);
        Assert.Contains("Http.PostAsJsonAsync(\"api/Orders\", order, cancellationToken)", http);
        Assert.Contains("public async Task UpdateAsync(int id, Order order,", http);
        Assert.Contains("Http.PutAsJsonAsync($\"api/Orders/{id}\", order, cancellationToken)", http);
        Assert.Contains("Http.DeleteAsync($\"api/Orders/{id}\", cancellationToken)", http);
    }

    [Fact]
    public void Models_AreWrittenFlatUnderResolvedNames()
    {
        var models = client.Read("Models.cs");

        Assert.Contains("namespace Sample.Client.Models;", models);
        // Line endings are normalized so the multi-line expectations hold on every platform. The
        // enum values keep their explicit numbers.
        Assert.Contains("public enum OrderStatus\n{\n    Open = 1,\n    Shipped = 5,\n}", models.ReplaceLineEndings("\n"));
        Assert.Contains("public abstract class Payment", models);
        Assert.Contains("public class CardPayment : Payment\n{\n    public string Last4 { get; set; }\n}", models.ReplaceLineEndings("\n"));
        // Nested Line.Note is flattened to LineNote, and the two Address types get their namespace
        // segment as a prefix.
        Assert.Contains("public LineNote Remark { get; set; }", models);
        Assert.Contains("public class PageOfOrder", models);
        Assert.Contains("public List<Order> Items { get; set; }", models);
        Assert.Contains("public BillingAddress BillTo { get; set; }", models);
        Assert.Contains("public ShippingAddress ShipTo { get; set; }", models);
        Assert.Contains("public string @event { get; set; }", models);
        // Nullable value types keep their question mark, while the string? properties above come
        // out as plain string.
        Assert.Contains("public DateTime? ShippedAt { get; set; }", models);
        // Memo and Gift stay because their JsonIgnore has a condition (Never, WhenWritingNull).
        // Secret, with a plain JsonIgnore, is expected to be absent.
        Assert.Contains("public string Memo { get; set; }", models);
        Assert.Contains("public string Gift { get; set; }", models);
        Assert.DoesNotContain("Secret", models);
        Assert.DoesNotContain("ActionResult", models);
    }

    [Fact]
    public void ProjectFile_BuildsAgainstTheClientStandIn()
    {
        Assert.Contains("<ProjectReference Include=\"", client.Read("Sample.Client.csproj"));

        // Requires dotnet on the PATH. Only standard output is redirected, and the build log
        // becomes the assertion message on failure.
        var build = Process.Start(new ProcessStartInfo("dotnet", ["build", client.Output, "-nologo"])
        {
            RedirectStandardOutput = true,
        })!;
        // Reading the whole stream before WaitForExit keeps a full output pipe from blocking the
        // build process.
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();

        Assert.True(build.ExitCode == 0, log);
    }

    [Fact]
    public void BadArguments_FailAndWriteNothing()
    {
        // A fresh path that neither call below should ever create.
        var output = Path.Combine(Path.GetTempPath(), "hermes-" + Guid.NewGuid().ToString("N"));

        // --namespace is missing, so this hits the usage failure.
        Assert.Equal(1, Program.Main([GeneratedClient.SampleServer, "--output", output]));
        // The file check fails, and neither call reaches Directory.CreateDirectory.
        Assert.Equal(1, Program.Main(["missing.dll", "--output", output, "--namespace", "Sample.Client"]));
        Assert.False(Directory.Exists(output));
    }
}

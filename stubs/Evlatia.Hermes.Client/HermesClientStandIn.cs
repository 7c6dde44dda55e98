// Stand-in for the Evlatia.Hermes client runtime that generated clients derive from. The real one can't be had here:
// this holds only the types and members that the emitted code calls, with plain bodies and no transport.
using System.Buffers;
using System.Text.Json;
using Evlatia.Hermes.Core;
using Evlatia.Hermes.Core.Protocol;
using Evlatia.Hermes.Core.Serialization;
using Evlatia.Hermes.Core.Streaming;

namespace Evlatia.Hermes.Core
{
    public enum HermesMessageType { Request, ClientResponse, ClientStreamBatch, ClientStreamEnd, ClientStreamError }
}

namespace Evlatia.Hermes.Core.Protocol
{
    public sealed class HermesEnvelope
    {
        public HermesMessageType Type { get; init; }
        public int Id { get; init; }
        public string Method { get; init; } = "";
        public byte[]? Payload { get; init; }
    }
}

namespace Evlatia.Hermes.Core.Serialization
{
    public interface IHermesSerializer
    {
        T? Deserialize<T>(ReadOnlySequence<byte> data);
    }
}

namespace Evlatia.Hermes.Core.Streaming
{
    public sealed class StreamContext
    {
        public StreamContext(Action<byte[]?> onItem, Action onCompleted, Action<Exception> onError, Action<byte[]?> onBatch)
        {
        }
    }

    public static class StreamBatcher
    {
        /// <summary>Hands each item of <paramref name="source"/> on as a batch of one.</summary>
        public static async Task RunAsync<T>(IAsyncEnumerable<T> source, Func<T[], Task> onBatch, CancellationToken cancellationToken = default)
        {
            await foreach (var item in source.WithCancellation(cancellationToken))
                await onBatch([item]);
        }
    }
}

namespace Evlatia.Hermes.Client
{
    public sealed class HermesClientOptions;

    public abstract class HermesClientBase
    {
        private readonly Dictionary<int, StreamContext> _streams = [];
        private int _nextRequestId;

        protected HermesClientBase(HermesClientOptions options, IHermesSerializer serializer) => Serializer = serializer;

        protected IHermesSerializer Serializer { get; }

        protected int AllocateRequestId() => Interlocked.Increment(ref _nextRequestId);

        protected void RegisterStream(int requestId, StreamContext context) => _streams[requestId] = context;

        protected byte[] SerializePayload<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

        protected byte[] SerializeError(int code, string message) => SerializePayload(new { Code = code, Message = message });

        protected Task<HermesEnvelope> InvokeAsync(string method, byte[]? payload, CancellationToken cancellationToken) =>
            throw new NotSupportedException("The client stand-in has no connection.");

        protected Task SendEnvelopeAsync(HermesEnvelope envelope, CancellationToken cancellationToken) =>
            throw new NotSupportedException("The client stand-in has no connection.");

        protected virtual void OnNotification(string method, byte[]? payload)
        {
        }

        protected virtual Task OnClientRequestAsync(string method, int requestId, byte[]? payload, CancellationToken cancellationToken) =>
            Task.CompletedTask;
    }

    public abstract class HermesHttpClientBase
    {
        protected HermesHttpClientBase(HttpClient httpClient, HermesClientOptions options) => Http = httpClient;

        protected HttpClient Http { get; }
    }
}

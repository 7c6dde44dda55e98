/*
 * Classifies client-contract methods by return type: fire-and-forget, awaited reply, or stream.
 */
namespace Evlatia.Hermes.Tool.Discovery;

internal enum ClientMethodKind { Notification, Request, Stream }

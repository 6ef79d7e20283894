/*
 * Starts the local WebSocket endpoint for document messages and clears expired entries from both
 * document caches.
 */
using WebSocketSharp.Server;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
	private void StartServer()
	{
		// Listens on localhost only, at the configured port.
		ws = new WebSocketServer($"ws://localhost:{_port}");
		// DocumentExtension handles connections at the root path.
		ws.AddWebSocketService<DocumentExtension>("/");
		ws.Start();
	}

	private static void CleanCache()
	{
		DocumentCacheById.RemoveExpired();
		DocumentCacheByProcessName.RemoveExpired();
	}
}

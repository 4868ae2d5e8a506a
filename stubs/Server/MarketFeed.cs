// Part of the stand-in server: the market feed, a WebSocket server that relays lines to every client.
using System.Net.WebSockets;
using System.Text;

namespace StandIn
{
    public class MarketFeed
    {
        readonly List<WebSocket> _clients = new List<WebSocket>();

        /// <summary>
        /// Keeps a client until it closes; what it sends is read and dropped.
        /// </summary>
        public async Task Serve(WebSocket client)
        {
            lock (_clients) _clients.Add(client);
            var buffer = new byte[4096];
            try
            {
                while (client.State == WebSocketState.Open)
                {
                    var result = await client.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        await client.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                lock (_clients) _clients.Remove(client);
            }
        }

        public async Task Broadcast(string line)
        {
            WebSocket[] clients;
            lock (_clients) clients = _clients.ToArray();
            var data = Encoding.UTF8.GetBytes(line);
            foreach (var client in clients)
            {
                try
                {
                    await client.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
                {
                }
            }
        }
    }
}

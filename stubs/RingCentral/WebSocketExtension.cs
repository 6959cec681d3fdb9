// Stand-in for the RingCentral SDK's websocket extension: subscriptions and notifications over System.Net.WebSockets.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RingCentral.Net.WebSocket
{
    public class WebSocketOptions
    {
        public bool debugMode;
    }

    /// <summary>
    /// The wire protocol: the client sends {"type":"Subscribe","requestId","eventFilters"}; the server answers
    /// {"type":"SubscriptionCreated","requestId","subscriptionId"} and sends {"subscriptionId","event","body"} for each notification.
    /// </summary>
    public class WebSocketExtension : IDisposable
    {
        private readonly WebSocketOptions _options;
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private readonly SemaphoreSlim _sending = new SemaphoreSlim(1, 1);
        private readonly ConcurrentDictionary<string, (TaskCompletionSource<string>, Action<string>)> _pending =
            new ConcurrentDictionary<string, (TaskCompletionSource<string>, Action<string>)>();
        private readonly ConcurrentDictionary<string, Action<string>> _callbacks = new ConcurrentDictionary<string, Action<string>>();

        public WebSocketExtension(WebSocketOptions options) { _options = options; }

        internal async Task Install(RestClient rc)
        {
            var ws = await rc.Json<JObject>(HttpMethod.Post, "/restapi/oauth/wstoken");
            await _socket.ConnectAsync(new Uri($"{ws.Value<string>("uri")}?access_token={ws.Value<string>("ws_access_token")}"), CancellationToken.None);
            _ = Task.Run(Receive);
        }

        /// <summary>Returns once the server has confirmed the subscription.</summary>
        public async Task<string> Subscribe(string[] eventFilters, Action<string> callback)
        {
            var requestId = Guid.NewGuid().ToString();
            var confirmed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending[requestId] = (confirmed, callback);
            await Send(JsonConvert.SerializeObject(new { type = "Subscribe", requestId, eventFilters }));
            return await confirmed.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }

        private async Task Send(string text)
        {
            if (_options.debugMode) Console.WriteLine("WS -> " + text);
            await _sending.WaitAsync();
            try
            {
                await _socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            finally
            {
                _sending.Release();
            }
        }

        private async Task Receive()
        {
            var buffer = new byte[8192];
            try
            {
                while (_socket.State == WebSocketState.Open)
                {
                    using var message = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close) break;

                    var text = Encoding.UTF8.GetString(message.ToArray());
                    if (_options.debugMode) Console.WriteLine("WS <- " + text);
                    var json = JObject.Parse(text);
                    if (json.Value<string>("type") == "SubscriptionCreated" &&
                        _pending.TryRemove(json.Value<string>("requestId"), out var pending))
                    {
                        _callbacks[json.Value<string>("subscriptionId")] = pending.Item2;
                        pending.Item1.TrySetResult(json.Value<string>("subscriptionId"));
                    }
                    else if (_callbacks.TryGetValue(json.Value<string>("subscriptionId") ?? "", out var callback))
                        callback(text);
                }
            }
            catch (WebSocketException)
            {
            }
        }

        public void Dispose()
        {
            try
            {
                if (_socket.State == WebSocketState.Open)
                    _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch (Exception)
            {
            }
            _socket.Dispose();
        }
    }
}

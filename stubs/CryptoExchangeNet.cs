// Small working replacement of the CryptoExchange.Net client library (no package registry here serves it):
// only the members that the program calls. Results and errors are wrapped as the callers read them; REST
// requests and WebSocket streams are sent for real by the Binance and OKX replacements beside this file.
using System.Globalization;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CryptoExchange.Net.Objects;
using CryptoExchange.Net.Objects.Sockets;

namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials(string key, string secret, string? pass = null)
    {
        public string Key { get; } = key;
        public string Secret { get; } = secret;
        /// <summary>OKX's API passphrase; Binance has none.</summary>
        public string? Pass { get; } = pass;
    }
}

namespace CryptoExchange.Net.Interfaces
{
    public interface IBaseApiClient
    {
        void SetApiCredentials(Authentication.ApiCredentials credentials);
    }
}

namespace CryptoExchange.Net.Objects
{
    public class Error(int? code, string message)
    {
        /// <summary>交易所返回的错误码；连接或解析失败时为 null。</summary>
        public int? Code { get; } = code;
        public string Message { get; } = message;
        public override string ToString() => Code is null ? Message : $"{Code}: {Message}";
    }

    /// <summary>HTTP 418/429 or the exchange's own rate-limit code.</summary>
    public class BaseRateLimitError(int? code, string message) : Error(code, message);
    public class NoApiCredentialsError() : Error(null, "未设置 API 密钥，请求未发送。");
    public class CantConnectError(string message) : Error(null, message);
    public class DeserializeError(string message) : Error(null, message);

    public class CallResult(Error? error)
    {
        public Error? Error { get; } = error;
        public bool Success => Error is null;
    }

    public class CallResult<T>(T? data, Error? error) : CallResult(error)
    {
        public T? Data { get; } = data;
    }

    public class WebCallResult<T>(HttpStatusCode? responseStatusCode, T? data, Error? error)
        : CallResult<T>(data, error)
    {
        /// <summary>Null when no answer came back.</summary>
        public HttpStatusCode? ResponseStatusCode { get; } = responseStatusCode;
    }
}

namespace CryptoExchange.Net.Objects.Sockets
{
    public class DataEvent<T>(T data)
    {
        public T Data { get; } = data;
    }

    public class UpdateSubscription
    {
        /// <summary>The socket dropped; it is being connected again.</summary>
        public event Action? ConnectionLost;
        /// <summary>Connected and subscribed again; the argument is how long the stream was down.</summary>
        public event Action<TimeSpan>? ConnectionRestored;
        /// <summary>The server refused the subscription again after a drop; no more data comes.</summary>
        public event Action? ConnectionClosed;

        internal void Lose() => ConnectionLost?.Invoke();
        internal void Restore(TimeSpan downtime) => ConnectionRestored?.Invoke(downtime);
        internal void Close() => ConnectionClosed?.Invoke();
    }
}

namespace CryptoExchange.Net.Sockets
{
    /// <summary>
    /// One stream of an exchange's public WebSocket API: connects, sends the subscribe request, hands every text
    /// message to the reader, and after a drop connects and subscribes again until the server refuses.
    /// The reader answers a subscribe reply with a result and everything else with null; with no request,
    /// the address itself names the stream and connecting is enough.
    /// </summary>
    internal sealed class SocketConnection(Uri address, string? request, Func<string, CallResult?> read, string? ping = null)
    {
        private readonly UpdateSubscription subscription = new();

        internal async Task<CallResult<UpdateSubscription>> StartAsync()
        {
            var (socket, error) = await ConnectAsync();
            if (socket is null) return new(null, error);
            _ = RunAsync(socket);
            return new(subscription, null);
        }

        private async Task<(ClientWebSocket?, Error?)> ConnectAsync()
        {
            var socket = new ClientWebSocket();
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await socket.ConnectAsync(address, timeout.Token);
                if (request is null) return (socket, null);
                await socket.SendAsync(Encoding.UTF8.GetBytes(request).AsMemory(), WebSocketMessageType.Text, true, timeout.Token);
                while (await ReceiveAsync(socket, timeout.Token) is { } message)
                {
                    if (read(message) is { } answer)
                        return answer.Success ? (socket, null) : Fail(answer.Error!);
                }
                return Fail(new CantConnectError("订阅确认前连接已关闭。"));
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException)
            {
                return Fail(new CantConnectError(e.Message));
            }

            (ClientWebSocket?, Error?) Fail(Error error)
            {
                socket.Dispose();
                return (null, error);
            }
        }

        private async Task RunAsync(ClientWebSocket socket)
        {
            while (true)
            {
                using (socket)
                {
                    if (ping is not null) _ = PingAsync(socket);
                    try
                    {
                        while (await ReceiveAsync(socket, CancellationToken.None) is { } message) read(message);
                    }
                    // Any fault in a message or a handler counts as a drop, so the stream starts over.
                    catch (Exception) { }
                }
                subscription.Lose();
                var lost = DateTime.UtcNow;
                (ClientWebSocket? Socket, Error? Error) next;
                do
                {
                    await Task.Delay(TimeSpan.FromSeconds(5));
                    next = await ConnectAsync();
                }
                while (next.Error is CantConnectError);
                if (next.Socket is null)
                {
                    subscription.Close();
                    return;
                }
                socket = next.Socket;
                subscription.Restore(DateTime.UtcNow - lost);
            }
        }

        // OKX drops a connection that stays silent for 30 seconds.
        private async Task PingAsync(ClientWebSocket socket)
        {
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    await Task.Delay(TimeSpan.FromSeconds(20));
                    await socket.SendAsync(Encoding.UTF8.GetBytes(ping!).AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        }

        /// <summary>Null when the server closes the socket.</summary>
        private static async Task<string?> ReceiveAsync(ClientWebSocket socket, CancellationToken token)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            while (true)
            {
                var part = await socket.ReceiveAsync(buffer.AsMemory(), token);
                if (part.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, part.Count);
                if (part.EndOfMessage) return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }
}

namespace CryptoExchange.Net
{
    /// <summary>What the REST replacements share: one HttpClient, the JSON reading and the wrapping of faults.</summary>
    internal static class RestRequest
    {
        internal static readonly HttpClient Http = new();

        /// <summary>Exchange JSON: numbers may come as strings, times as Unix milliseconds, enums as words.</summary>
        internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        {
            Converters = { new MillisecondsConverter(), new EnumWordConverter() }
        };

        /// <summary>
        /// Sends the request; `read` turns the status and the JSON body into data or the exchange's error.
        /// </summary>
        internal static async Task<WebCallResult<T>> SendAsync<T>(HttpClient http, HttpRequestMessage request,
            Func<HttpStatusCode, JsonElement, (T? Data, Error? Error)> read, CancellationToken ct)
        {
            HttpStatusCode? status = null;
            try
            {
                using var response = await http.SendAsync(request, ct);
                status = response.StatusCode;
                string body = await response.Content.ReadAsStringAsync(ct);
                try
                {
                    using var json = JsonDocument.Parse(body);
                    var (data, error) = read(response.StatusCode, json.RootElement);
                    return new(status, data, error);
                }
                catch (JsonException) when (!response.IsSuccessStatusCode)
                {
                    return new(status, default, new Error(null, $"HTTP {(int)response.StatusCode}"));
                }
            }
            catch (JsonException e)
            {
                return new(status, default, new DeserializeError(e.Message));
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                return new(status, default, new CantConnectError(e.Message));
            }
        }

        /// <summary>An enum member as the exchanges write it in requests, e.g. ExpiredInMatch as EXPIRED_IN_MATCH.</summary>
        internal static string Word(Enum value) =>
            string.Concat(value.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + c : c.ToString()))
                .ToUpperInvariant();
    }

    internal sealed class MillisecondsConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            DateTime.UnixEpoch.AddMilliseconds(reader.TokenType == JsonTokenType.String
                ? long.Parse(reader.GetString()!, CultureInfo.InvariantCulture) : reader.GetInt64());

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
            writer.WriteNumberValue((value - DateTime.UnixEpoch).Ticks / TimeSpan.TicksPerMillisecond);
    }

    /// <summary>
    /// Reads BUY, EXPIRED_IN_MATCH or buy into the enum member of that name; a word the enum does not name
    /// gives 0, which the enums that are read keep free for that.
    /// </summary>
    internal sealed class EnumWordConverter : JsonConverterFactory
    {
        public override bool CanConvert(Type type) => type.IsEnum;

        public override JsonConverter CreateConverter(Type type, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(Converter<>).MakeGenericType(type))!;

        private sealed class Converter<T> : JsonConverter<T> where T : struct, Enum
        {
            public override T Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
                Enum.TryParse(reader.GetString()?.Replace("_", ""), true, out T value) ? value : default;

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
                writer.WriteStringValue(RestRequest.Word(value));
        }
    }
}

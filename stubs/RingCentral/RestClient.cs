// Stand-in for the RingCentral SDK's REST client: real HTTP to the platform's REST API, JSON through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RingCentral.Net.WebSocket;

namespace RingCentral
{
    public class RestException : Exception
    {
        public HttpResponseMessage httpResponseMessage;

        public RestException(HttpResponseMessage response, string content)
            : base($"{(int) response.StatusCode} {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri}: {content}")
        {
            httpResponseMessage = response;
        }
    }

    public class RestClient : IDisposable
    {
        public static HttpClient httpClient = new HttpClient();
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        private readonly string _clientId;
        private readonly string _clientSecret;
        private readonly List<WebSocketExtension> _extensions = new List<WebSocketExtension>();

        private readonly Uri _server;
        public TokenInfo token;

        /// <summary>
        /// appName and appVersion are ignored in this stub, whereas the SDK sends them with every
        /// request in a user-agent header.
        /// </summary>
        public RestClient(string clientId, string clientSecret, string server, string appName, string appVersion)
        {
            _clientId = clientId;
            _clientSecret = clientSecret;
            _server = new Uri(server);
        }

        public RestapiPath Restapi(string version = "v1.0") => new RestapiPath(this, "/restapi/" + version);

        public async Task<TokenInfo> Refresh()
        {
            token = await Send<TokenInfo>(HttpMethod.Post, "/restapi/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = token?.refresh_token
            }), basic: true);
            return token;
        }

        public async Task InstallExtension(WebSocketExtension extension)
        {
            await extension.Install(this);
            _extensions.Add(extension);
        }

        /// <summary>Revokes the token and closes the websockets.</summary>
        public void Dispose()
        {
            foreach (var e in _extensions) e.Dispose();
            try
            {
                Send<JToken>(HttpMethod.Post, "/restapi/oauth/revoke", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = token?.access_token
                }), basic: true).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
            }
        }

        internal Task<T> Json<T>(HttpMethod method, string path, object body = null, object query = null) =>
            Send<T>(method, path + Query(query),
                body == null ? null : new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, "application/json"));

        internal async Task<T> Send<T>(HttpMethod method, string path, HttpContent content, bool basic = false)
        {
            var request = new HttpRequestMessage(method, new Uri(_server, path)) { Content = content };
            request.Headers.Authorization = basic
                ? new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_clientId}:{_clientSecret}")))
                : new AuthenticationHeaderValue("Bearer", token?.access_token);
            var response = await httpClient.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new RestException(response, await response.Content.ReadAsStringAsync());
            if (typeof(T) == typeof(byte[]))
                return (T) (object) await response.Content.ReadAsByteArrayAsync();
            var text = await response.Content.ReadAsStringAsync();
            return text.Length == 0 ? default : JsonConvert.DeserializeObject<T>(text);
        }

        private static string Query(object parameters)
        {
            if (parameters == null) return "";
            var pairs = JObject.FromObject(parameters, JsonSerializer.Create(Settings)).Properties()
                .Select(p => $"{p.Name}={Uri.EscapeDataString(p.Value.ToString())}");
            return "?" + string.Join("&", pairs);
        }
    }

    /// <summary>One path of the REST API; each segment of the platform's paths is a class below.</summary>
    public class PathBase(RestClient rc, string path)
    {
        protected readonly RestClient Rc = rc;
        protected readonly string Path = path;

        protected string Sub(string segment, string id = null) => Path + "/" + segment + (id == null ? "" : "/" + id);
    }

    public class RestapiPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public AccountPath Account(string accountId = "~") => new AccountPath(Rc, Sub("account", accountId));
        public ClientInfoPath ClientInfo() => new ClientInfoPath(Rc, Sub("client-info"));
    }

    public class AccountPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<GetAccountInfoResponse> Get() => Rc.Json<GetAccountInfoResponse>(HttpMethod.Get, Path);
        public ExtensionPath Extension(string extensionId = "~") => new ExtensionPath(Rc, Path, extensionId);
        public TelephonyPath Telephony() => new TelephonyPath(Rc, Sub("telephony"));
    }

    public class ExtensionPath : PathBase
    {
        private readonly string _list;

        public ExtensionPath(RestClient rc, string account, string id) : base(rc, account + "/extension/" + id)
        {
            _list = account + "/extension";
        }

        public Task<GetExtensionInfoResponse> Get() => Rc.Json<GetExtensionInfoResponse>(HttpMethod.Get, Path);

        /// <summary>
        /// options is ignored here, whereas the SDK applies it as a per-request configuration.
        /// </summary>
        public Task<RecordsResponse<GetExtensionListInfoResponse>> List(ListExtensionsParameters parameters, object options) =>
            Rc.Json<RecordsResponse<GetExtensionListInfoResponse>>(HttpMethod.Get, _list, query: parameters);

        public CallLogPath CallLog() => new CallLogPath(Rc, Sub("call-log"));
        public ProfileImagePath ProfileImage() => new ProfileImagePath(Rc, Sub("profile-image"));
        public PresencePath Presence() => new PresencePath(Rc, Sub("presence"));
        public DevicePath Device() => new DevicePath(Rc, Sub("device"));
        public RingOutPath RingOut() => new RingOutPath(Rc, Sub("ring-out"));
        public ActiveCallsPath ActiveCalls() => new ActiveCallsPath(Rc, Sub("active-calls"));
    }

    public class CallLogPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<RecordsResponse<CallLogRecord>> List(ReadUserCallLogParameters parameters) =>
            Rc.Json<RecordsResponse<CallLogRecord>>(HttpMethod.Get, Path, query: parameters);
    }

    public class ProfileImagePath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<byte[]> Get() => Rc.Send<byte[]>(HttpMethod.Get, Path, null);
    }

    public class PresencePath(RestClient rc, string path) : PathBase(rc, path)
    {
        /// <summary>
        /// This stub's Get takes no parameters and always asks for detailedTelephonyState=true,
        /// whereas the SDK's Get takes a query-parameters object.
        /// </summary>
        public Task<DetailedExtensionPresenceWithSIPEventBody> Get() =>
            Rc.Json<DetailedExtensionPresenceWithSIPEventBody>(HttpMethod.Get, Path, query: new { detailedTelephonyState = true });
    }

    public class DevicePath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<RecordsResponse<DeviceResource>> Get() => Rc.Json<RecordsResponse<DeviceResource>>(HttpMethod.Get, Path);
    }

    public class RingOutPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<IdInfo> Post(MakeRingOutRequest request) => Rc.Json<IdInfo>(HttpMethod.Post, Path, request);
    }

    public class ActiveCallsPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<RecordsResponse<CallLogRecord>> Get(ListExtensionActiveCallsParameters parameters) =>
            Rc.Json<RecordsResponse<CallLogRecord>>(HttpMethod.Get, Path, query: parameters);
    }

    public class TelephonyPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public CallOutPath CallOut() => new CallOutPath(Rc, Sub("call-out"));
        public SessionsPath Sessions(string telephonySessionId) => new SessionsPath(Rc, Sub("sessions", telephonySessionId));
    }

    public class CallOutPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<CallSessionInfo> Post(MakeCallOutRequest request) => Rc.Json<CallSessionInfo>(HttpMethod.Post, Path, request);
    }

    public class SessionsPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<string> Delete() => Rc.Json<string>(HttpMethod.Delete, Path);
        public PartiesPath Parties(string partyId) => new PartiesPath(Rc, Sub("parties", partyId));
    }

    public class PartiesPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public PartyActionPath Answer() => new PartyActionPath(Rc, Sub("answer"));
        public PartyActionPath Hold() => new PartyActionPath(Rc, Sub("hold"));
        public PartyActionPath Unhold() => new PartyActionPath(Rc, Sub("unhold"));
        public PartyActionPath Transfer() => new PartyActionPath(Rc, Sub("transfer"));
        public PartyActionPath Bridge() => new PartyActionPath(Rc, Sub("bridge"));
        public PartyActionPath BringIn() => new PartyActionPath(Rc, Sub("bring-in"));
    }

    public class PartyActionPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<CallParty> Post(object request = null) => Rc.Json<CallParty>(HttpMethod.Post, Path, request ?? new object());
    }

    public class ClientInfoPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public SipProvisionPath SipProvision() => new SipProvisionPath(Rc, Sub("sip-provision"));
    }

    public class SipProvisionPath(RestClient rc, string path) : PathBase(rc, path)
    {
        public Task<CreateSipRegistrationResponse> Post(CreateSipRegistrationRequest request) =>
            Rc.Json<CreateSipRegistrationResponse>(HttpMethod.Post, Path, request);
    }
}

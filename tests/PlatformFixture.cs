/*
 * Runs an in-process platform server on a loopback port and shares it with tests, together with a
 * signed-in, loaded client device and a second extension driven through the REST SDK. Setup order
 * matters: the server must start before its URL is known, the URL feeds branding, the token
 * request and profile lookup, and the profile feeds the device load. The second side records
 * telephony session events pushed over a WebSocket subscription, so tests can poll call status
 * with the fixture's Until helper.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Device.RingCentral;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RingCentral;
using RingCentral.Net.WebSocket;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Logging;
using UC.Common.OAuth;
using Xunit;
using Brand = UC.Common.Branding.Branding;

namespace Tests
{
    /// <summary>
    /// Tests in the "platform" collection share one fixture instance, so the server, device and
    /// second side start only once for all of them.
    /// </summary>
    [CollectionDefinition("platform")]
    public class PlatformCollection : ICollectionFixture<PlatformFixture>
    {
    }

    /// <summary>The platform stand-in on a free loopback port, Alice's device loaded as the example loads it, and Bob's side through the SDK.</summary>
    public class PlatformFixture : IAsyncLifetime
    {
        private Microsoft.AspNetCore.Builder.WebApplication _app;
        public string Url;
        public DeviceProfile Profile;
        public RingCentralDevice Device;
        public Side Bob;

        public async Task InitializeAsync()
        {
            // Port 0 lets the OS pick a free port; the real address is read from the app's URLs
            // only after StartAsync binds it.
            _app = RingCentralServer.Platform.Build(new[] { "--urls", "http://127.0.0.1:0" });
            await _app.StartAsync();
            Url = _app.Urls.First();
            Brand.Current.SetString("ProfileServerString", Url);
            UcEnvironment.NoUi = true;
            DataLogger.FilePath = System.IO.Path.GetTempFileName();
            var creds = new LoginCredentials { Server = Url, AccessToken = await SignIn() };
            // Only the first returned profile is used; an empty result throws and fails setup.
            Profile = (await new RingCentralProvider().GetDeviceProfiles(creds))[0];
            Device = await Load();
            Bob = await Side.Start(this, "bob@example.test", "bob-pw");
        }

        public async Task DisposeAsync()
        {
            // The device is unloaded while the server is still running, then the server is
            // stopped.
            await Device.Unload(false);
            await _app.StopAsync();
        }

        /// <summary>
        /// Posts a password-grant form to the token endpoint and deserialises the reply without
        /// checking the HTTP status.
        /// </summary>
        public async Task<TokenInfo> Token(string user, string password)
        {
            using var http = new HttpClient();
            var response = await http.PostAsync(Url + "/restapi/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
                { ["grant_type"] = "password", ["username"] = user, ["password"] = password }));
            return JsonConvert.DeserializeObject<TokenInfo>(await response.Content.ReadAsStringAsync());
        }

        /// <summary>The client's sign-in screen: stores Alice's token, optionally claiming a shorter life for it.</summary>
        public async Task<AccessToken> SignIn(int? lifetime = null)
        {
            var t = await Token("alice@example.test", "alice-pw");
            // An explicit lifetime overrides the server's expiry, for example SignIn(5) stores a
            // token that claims to last five seconds; without one, expires_in must be present or
            // .Value throws.
            var token = new AccessToken(t.access_token, t.refresh_token, TimeSpan.FromSeconds(lifetime ?? t.expires_in.Value));
            OAuthFlow.SaveAcessTokenToPreferences(token, RingCentralProvider.Tag);
            return token;
        }

        public async Task<RingCentralDevice> Load()
        {
            var device = new RingCentralDevice();
            await device.Load(new DeviceLoadInfo
            {
                DialingEndpoints = Profile.DialingEndpoints, Host = Url, ExternalTel = "+16505550111", PlatformVersion = Profile.PlatformVersion
            });
            await Until(() => device.IsReady);
            return device;
        }

        /// <summary>
        /// Checks the condition before each 50 ms wait, so a condition that is already true returns
        /// at once; after the deadline the assertion fails the test.
        /// </summary>
        public static async Task Until(Func<bool> condition, int seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met in time");
                await Task.Delay(50);
            }
        }
    }

    /// <summary>Another extension, driven through the SDK: its REST client and its own sessions' latest party.</summary>
    public class Side
    {
        public RestClient Rc;
        /// <summary>
        /// Keyed by telephony session id; each event overwrites the entry, and the dictionary is
        /// concurrent because the subscription callback writes to it while tests read it.
        /// </summary>
        public readonly ConcurrentDictionary<string, CallParty> Parties = new ConcurrentDictionary<string, CallParty>();

        public static async Task<Side> Start(PlatformFixture p, string user, string password)
        {
            var side = new Side { Rc = new RestClient("test", "test", p.Url, "test", "1") };
            // The token is assigned directly instead of going through the SDK's own authorisation.
            side.Rc.token = await p.Token(user, password);
            var ws = new WebSocketExtension(new WebSocketOptions());
            await side.Rc.InstallExtension(ws);
            await ws.Subscribe(new[] { "/restapi/v1.0/account/~/extension/~/telephony/sessions" }, text =>
            {
                var body = JObject.Parse(text)["body"].ToObject<TelephonySessionsEventBody>();
                // Only the first party of each event is kept.
                side.Parties[body.telephonySessionId] = body.parties[0];
            });
            return side;
        }

        public AccountPath Account => Rc.Restapi().Account();
        /// <summary>
        /// Returns null until an event for that session has arrived.
        /// </summary>
        public string Status(string session) => Parties.TryGetValue(session, out var p) ? p.status.code : null;

        /// <summary>
        /// Throws if no event for the session has been recorded yet.
        /// </summary>
        public PartiesPath Party(string session) => Account.Telephony().Sessions(session).Parties(Parties[session].id);

        /// <summary>
        /// Places the call from device id "802" to the given extension number and returns the new
        /// session id.
        /// </summary>
        public async Task<string> Call(string to) => (await Account.Telephony().CallOut().Post(new MakeCallOutRequest
        {
            from = new MakeCallOutCallerInfoRequestFrom { deviceId = "802" }, to = new MakeCallOutCallerInfoRequestTo { extensionNumber = to }
        })).session.id;

        public async Task Hangup(string session)
        {
            try
            {
                // A RestException, such as for a session that has already ended, is swallowed so
                // cleanup can run unconditionally.
                await Account.Telephony().Sessions(session).Delete();
            }
            catch (RestException)
            {
            }
        }
    }
}

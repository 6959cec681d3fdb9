/*
 * Tests cover the RingCentral provider and a loaded device against the shared platform. The areas
 * covered are sign-in tokens kept in Preferences, user and device profiles shaped by Branding
 * keys, the HTTP log, keep-alive and token refresh, and the peer feature's directory, profiles and
 * presence. Preferences.Default and Branding.Current are static and shared across tests. Tests
 * that change them therefore set them back, by signing in again or by storing null. Presence is
 * read from the Bundle that MonitorPeer puts into Peer.Info, which later events change in place,
 * so the tests poll its values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Device.RingCentral;
using RingCentral;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.OAuth;
using UC.Common.Preferences;
using Xunit;
using static Tests.PlatformFixture;
using Brand = UC.Common.Branding.Branding;

namespace Tests
{
    /// <summary>
    /// These tests share the collection with CallFeatureTests, so they never run alongside it; that
    /// matters because both change the shared static settings.
    /// </summary>
    [Collection("platform")]
    public class ModuleTests
    {
        private readonly PlatformFixture _p;
        private readonly PeerFeature<RingCentralDevice> _peers;

        public ModuleTests(PlatformFixture p)
        {
            _p = p;
            _peers = (PeerFeature<RingCentralDevice>) p.Device.GetFeature(FeatureType.PeerAvailability);
        }

        private async Task<LoginCredentials> Creds(string user = "alice@example.test", string password = "alice-pw")
        {
            // The expiry is set locally to one hour, whatever the platform granted, so
            // ExpiresInSeconds starts at about 3600.
            var t = await _p.Token(user, password);
            return new LoginCredentials { Server = _p.Url, AccessToken = new AccessToken(t.access_token, t.refresh_token, TimeSpan.FromHours(1)) };
        }

        [Fact]
        public async Task ProvideCredentials()
        {
            var token = await _p.SignIn();
            var creds = new LoginCredentials { Server = _p.Url, Username = "someone" };
            var result = await new RingCentralProvider().ProvideCredentials(creds, "RingCentralProvider", false);
            // The result takes its username from the platform, while the input credentials still
            // say "someone", so ProvideCredentials returns a new object instead of changing its
            // argument.
            Assert.Equal(("alice@example.test", token, "someone"), (result.Username, result.AccessToken, creds.Username));
            // The key is the tag plus "AccessTokenString", as OAuthFlow builds it; with the value
            // null, the next call must fail, and ThrowsAnyAsync accepts any exception type.
            Preferences.Default.SetString(RingCentralProvider.Tag + "AccessTokenString", null);
            await Assert.ThrowsAnyAsync<Exception>(() => new RingCentralProvider().ProvideCredentials(creds, "RingCentralProvider", false));
            // Signing in again restores a stored token for the tests that follow.
            await _p.SignIn();
        }

        /// <summary>
        /// Alice's profile yields her full line number, while Dave's yields only "+44".
        /// </summary>
        [Theory] // external tel from the first device's line, else "+" and the calling code
        [InlineData("alice@example.test", "alice-pw", "101", "+16505550111")]
        [InlineData("dave@example.test", "dave-pw", "104", "+44")]
        public async Task UserProfile(string user, string password, string internalTel, string externalTel)
        {
            var profile = await new RingCentralProvider().GetUserProfile(await Creds(user, password));
            Assert.Equal((user, user, internalTel, externalTel), (profile.UserId, profile.Email, profile.InternalTel, profile.ExternalTel));
        }

        [Fact] // the branding flags and the SIP port rules
        public async Task DeviceProfiles()
        {
            var profiles = await new RingCentralProvider().GetDeviceProfiles(await Creds());
            Assert.Equal(new[] { "801", "RingCentral", "RingOut:+16505550101", "Remote:+16505550100*101" }, profiles[0].DialingEndpoints.Select(e => e.Id));
            Assert.Equal(("1210", DeviceType.RingCentral), (profiles[0].PlatformVersion, profiles[0].DeviceType));
            // With SipPortInt unset, the SIP server carries port 5090.
            Assert.Equal(("sip.example.test:5090", "101", DeviceType.Sip), (profiles[1].Server, profiles[1].Username, profiles[1].DeviceType));
            // The stored SIP id is kept so it can be compared after a second fetch with a
            // different port.
            var sipId = Preferences.Default.GetStringOrDefault("RingCentralLastSipIdString");
            // SipBranding.Port parses "5070", so the next fetch must report host:5070 and leave
            // the stored SIP id as it was.
            Brand.Current.SetString("SipPortInt", "5070");
            var again = await new RingCentralProvider().GetDeviceProfiles(await Creds());
            Assert.Equal(("sip.example.test:5070", sipId), (again[1].Server, Preferences.Default.GetStringOrDefault("RingCentralLastSipIdString")));
            // With these three flags off, the SIP profile and the RingCentral and RingOut
            // endpoints disappear, leaving a single profile with 801 and Remote.
            foreach (var flag in new[] { "RingCentralSoftphoneCanCreateBoolean", "RingCentralAddRingOutDeviceBoolean", "RingCentralAddRingCentralDeviceBoolean" })
                Brand.Current.SetString(flag, "false");
            var off = await new RingCentralProvider().GetDeviceProfiles(await Creds());
            // The keys are reset before the assertion, so a failure cannot leave branding changed
            // for other tests; a null value makes int.TryParse fail, so Port becomes null again.
            foreach (var key in new[] { "SipPortInt", "RingCentralSoftphoneCanCreateBoolean", "RingCentralAddRingOutDeviceBoolean", "RingCentralAddRingCentralDeviceBoolean" })
                Brand.Current.SetString(key, null);
            Assert.Equal(new[] { "801", "Remote:+16505550100*101" }, off.Single().DialingEndpoints.Select(e => e.Id));
        }

        [Fact]
        public async Task RevokeFilterAndHttpLog()
        {
            var creds = await Creds();
            var client = RingCentralProvider.CreateClient();
            client.token = new TokenInfo { access_token = creds.AccessToken.Value };
            await client.Restapi().Account().Get();
            client.Dispose();
            var other = RingCentralProvider.CreateClient();
            // The second client uses the first client's token after that client was disposed;
            // getting extension 101 shows that disposing did not end the token.
            other.token = client.token;
            Assert.Equal(101, (await other.Restapi().Account().Extension().Get()).id);
            var log = File.ReadAllText(DataLogger.FilePath);
            // The trailing space matches only the account URL itself, not longer paths such as
            // /account/~/extension.
            Assert.Contains($"RequestOutbound GET {_p.Url}/restapi/v1.0/account/~ ", log);
            Assert.Contains($"ResponseInbound 200 {_p.Url}/restapi/v1.0/account/~ ", log);
        }

        [Fact]
        public async Task ConnectKeepAliveAndUnload()
        {
            var token = await _p.SignIn();
            var device = await _p.Load();
            Assert.Equal(("101", "+16505550111"), (device.OwnerContactInt.Tel, device.OwnerContactExt.Tel));
            var loaded = DateTime.UtcNow;
            // The token is revoked outside the device's client, so the device only finds out
            // through its next check.
            using (var http = new System.Net.Http.HttpClient()) // the platform ends the token: the next check fails
                await http.PostAsync(_p.Url + "/restapi/oauth/revoke", new System.Net.Http.FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("token", token.Value) }));
            // These are the logged 401 answers to the extension check that the loaded device
            // makes.
            string[] Failed() => File.ReadAllLines(DataLogger.FilePath).Where(l => l.Contains($"ResponseInbound 401 {_p.Url}/restapi/v1.0/account/~/extension/~ ")).ToArray();
            await Until(() => Failed().Length >= 2, 20);
            // The first space-separated field of a log line is its time; it is converted to UTC to
            // compare it with loaded.
            var times = Failed().Take(2).Select(l => DateTime.Parse(l.Split(' ')[0]).ToUniversalTime()).ToArray();
            // The first failed check must come 8 to 12 seconds after load, and the next one 0.5 to
            // 3 seconds after that failure.
            Assert.InRange((times[0] - loaded).TotalSeconds, 8, 12);
            Assert.InRange((times[1] - times[0]).TotalSeconds, 0.5, 3);
            await device.Unload(false);
            Assert.False(device.IsReady);
            // The token was revoked above, so sign in again.
            await _p.SignIn();
        }

        [Fact] // under 900 s of token life left, the token is refreshed and the connection rebuilt
        public async Task TokenRefresh()
        {
            // 899 seconds is just under the 900-second limit, so the device refreshes at once and
            // stores a different token.
            var token = await _p.SignIn(899);
            var device = await _p.Load();
            await Until(() => Preferences.Default.GetStringOrDefault(RingCentralProvider.Tag + "AccessTokenString") != token.Value, 15);
            // A ringing call in the new device's hub shows that the rebuilt connection still
            // delivers events.
            var session = await _p.Bob.Call("101");
            await Until(() => device.CallHub.GetCallById(session)?.CallState == CallState.Ringing);
            await _p.Bob.Hangup(session);
            await device.Unload(false);
        }

        [Fact] // extensions without a number are left out
        public async Task Peers()
        {
            var peers = await _peers.FetchPeers();
            Assert.Equal(new[] { "101", "102", "103", "104" }, peers.Select(p => p.Id));
            // Index 1 is Bob because the list keeps the order asserted above.
            Assert.Equal(("Bob Baker", "102", "bob@example.test", "Support"),
                (peers[1].Contact.Name, peers[1].Contact.Tel, peers[1].Email, peers[1].Contact.Info.InternalInfo.Department));
        }

        [Fact]
        public async Task Profiles()
        {
            var me = await _peers.FetchMyProfile();
            Assert.Equal("Alice Able", me.Fullname);
            Assert.Equal(70, me.Photo.Bytes.Length);
            var bob = await _peers.FetchPeerProfile((await _peers.FetchPeers())[1]);
            // A peer without a photo gives null, not an empty image.
            Assert.Equal(("Bob Baker", null), (bob.Fullname, bob.Photo));
        }

        [Fact] // the presence mapping: an outbound call rings, do-not-disturb is busy, a meeting shows
        public async Task MonitorPeerPresence()
        {
            var peers = await _peers.FetchPeers();
            Assert.Equal(MonitorResult.Valid, await _peers.MonitorPeer(peers[1]));
            // An unknown id gives Invalid, and MonitorPeer then removes that peer from the
            // monitored set again.
            Assert.Equal(MonitorResult.Invalid, await _peers.MonitorPeer(new Peer(_peers, "999", null, null, null)));
            // These values are changed in place as presence events arrive, which is why the waits
            // below can poll them.
            var bob = ((Bundle) peers[1].Info).Values;
            Assert.Equal((HookState.On, true), (bob["HookState"], bob["IsOnline"]));
            var session = await _p.Bob.Call("6505550199");
            await Until(() => (HookState) bob["HookState"] == HookState.Ringing);
            Assert.Equal(CallDirection.Outgoing, bob["DirectionState"]);
            await _p.Bob.Hangup(session);
            await Until(() => (HookState) bob["HookState"] == HookState.On);
            var tel = (TelephonyFeature<RingCentralDevice>) _p.Device.GetFeature(FeatureType.Telephony);
            // Alice calls Bob through the first endpoint, so Bob's side sees the call as incoming.
            var call = await tel.MakeCallAsync(new PreparedNumber { DialString = "102" }, _p.Profile.DialingEndpoints[0]);
            await Until(() => _p.Bob.Status(call.HostId) == "Setup");
            await _p.Bob.Party(call.HostId).Answer().Post(new AnswerTarget { deviceId = "802" });
            await Until(() => (HookState) bob["HookState"] == HookState.Off); // a connected call is off-hook
            Assert.Equal(CallDirection.Incoming, bob["DirectionState"]);
            await _p.Bob.Hangup(call.HostId);
            // Carol is monitored without checking the result; her presence must show busy in a
            // meeting.
            await _peers.MonitorPeer(peers[2]);
            var carol = ((Bundle) peers[2].Info).Values;
            Assert.Equal((HookState.Busy, Availability.InAMeeting), (carol["HookState"], carol["Availability"]));
        }
    }
}

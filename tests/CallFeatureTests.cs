using System;
using System.Linq;
using System.Threading.Tasks;
using Device.RingCentral;
using RingCentral;
using UC.Common;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using Xunit;
using static Tests.PlatformFixture;

namespace Tests
{
    /// <summary>
    /// xUnit runs classes of one collection one after another and hands them the same fixture, so
    /// these tests and ModuleTests share one platform and device and never overlap.
    /// </summary>
    [Collection("platform")]
    public class CallFeatureTests
    {
        private readonly PlatformFixture _p;
        private readonly TelephonyFeature<RingCentralDevice> _tel;

        public CallFeatureTests(PlatformFixture p)
        {
            _p = p;
            // The cast fails with InvalidCastException if the telephony feature is not built on
            // TelephonyFeature<RingCentralDevice>.
            _tel = (TelephonyFeature<RingCentralDevice>) p.Device.GetFeature(FeatureType.Telephony);
        }

        /// <summary>
        /// Single throws when no endpoint or more than one endpoint has the id, so a renamed
        /// endpoint fails the test here rather than later.
        /// </summary>
        private DialingEndpoint Ep(string id) => _p.Profile.DialingEndpoints.Single(e => e.Id == id);
        private static PreparedNumber Num(string dial) => new PreparedNumber { DialString = dial };
        /// <summary>
        /// Null means the hub does not hold the call: it was never added, has been removed, or the
        /// id is null.
        /// </summary>
        private Call Hub(string id) => _p.Device.CallHub.GetCallById(id);

        /// <summary>Bob calls Alice: her ringing call, answered on 801 when asked.</summary>
        private async Task<Call> Incoming(bool answer = true)
        {
            var session = await _p.Bob.Call("101");
            // The null-conditional covers the time before the hub has the call at all; null never
            // equals Ringing, so polling goes on.
            await Until(() => Hub(session)?.CallState == CallState.Ringing);
            if (answer)
            {
                await _tel.Answer(Hub(session), Ep("801"));
                await Until(() => Hub(session).CallState == CallState.Connected);
            }
            // The same instance stays in the hub and is changed in place by Update, so callers can
            // keep polling this object.
            return Hub(session);
        }

        /// <summary>Alice calls Bob, who answers on 802 when asked.</summary>
        private async Task<Call> Outgoing(string endpoint, bool answer = true)
        {
            var call = await _tel.MakeCallAsync(Num("102"), Ep(endpoint));
            // MakeCallAsync returns the call while it is still in Setup; Proceeding and the
            // endpoint only arrive later through updates.
            Assert.Equal(CallState.Setup, call.CallState);
            // AorsOrDefault is filled from EndpointReplace, so finding the endpoint id there shows
            // that the call runs through the endpoint that was asked for.
            await Until(() => call.CallState == CallState.Proceeding && call.AorsOrDefault.Contains(endpoint));
            if (answer)
            {
                // Bob can only answer once his party has reached Setup.
                await Until(() => _p.Bob.Status(call.HostId) == "Setup");
                await _p.Bob.Party(call.HostId).Answer().Post(new AnswerTarget { deviceId = "802" });
                await Until(() => call.CallState == CallState.Connected);
            }
            return call;
        }

        [Fact]
        public async Task CallThroughPhone() => await _p.Bob.Hangup((await Outgoing("801")).HostId);

        [Fact]
        public async Task CallThroughRingOut() => await _p.Bob.Hangup((await Outgoing("RingOut:+16505550101")).HostId);

        /// <summary>
        /// "123456" has six digits and is kept as it is; "5550123" has seven digits and gets "+1"
        /// in front.
        /// </summary>
        [Theory] // up to six digits dial an extension, more go out in E.164 of the owner's area
        [InlineData("123456", "123456")]
        [InlineData("5550123", "+15550123")]
        public async Task DialStringCut(string dial, string called)
        {
            var call = await _tel.MakeCallAsync(Num(dial), Ep("801"));
            Assert.Equal(called, call.CalledContact.Tel);
            await _tel.Hangup(call);
        }

        [Fact] // no call kept for a remote-control call, its events dropped until it ends
        public async Task CallInRemoteControlMode()
        {
            // With a remote-control endpoint no Call is returned, so the session id has to be
            // found on Bob's side instead.
            Assert.Null(await _tel.MakeCallAsync(Num("102"), Ep("Remote:+16505550100*101")));
            await Until(() => _p.Bob.Parties.Any(kv => kv.Value.status.code == "Setup"));
            var session = _p.Bob.Parties.Single(kv => kv.Value.status.code == "Setup").Key;
            await _p.Bob.Party(session).Answer().Post(new AnswerTarget { deviceId = "802" });
            await Task.Delay(500); // nothing to wait for: the module must not show the call
            Assert.Null(Hub(session));
            await _p.Bob.Hangup(session);
            await Until(() => _p.Bob.Status(session) == "Disconnected");
            // Bob leaves this call unanswered, and Alice ends it herself below.
            var next = await Outgoing("801", false); // once ended, calls are no longer seen from the far end
            // The caller is Alice's external number, the same one UserProfile expects for her.
            Assert.Equal("+16505550111", next.CallerContact.Tel);
            await _tel.Hangup(next);
        }

        [Fact]
        public async Task CallThroughDesktopApp()
        {
            // The desktop-app endpoint places no call; it throws with a URI for the host to open,
            // and the dial string goes in as the number.
            var e = await Assert.ThrowsAsync<MakeCallThroughUiException>(() => _tel.MakeCallAsync(Num("102"), Ep("RingCentral")));
            Assert.Equal("rcapp://r/call?number=102", e.Uri);
        }

        [Fact]
        public async Task IncomingCallAnswered()
        {
            var call = await Incoming(false);
            Assert.Equal(CallDirection.Incoming, call.Direction);
            // The flag is checked while the call is still ringing, before it is answered.
            Assert.True(call.Actions.HasFlag(CallAction.Answer));
            await _tel.Answer(call, Ep("801"));
            await Until(() => call.CallState == CallState.Connected && call.AorsOrDefault.Contains("801"));
            await _p.Bob.Hangup(call.HostId);
        }

        [Fact]
        public async Task Hangup()
        {
            var call = await Incoming();
            await _tel.Hangup(call);
            // This check does not poll: the call must already be gone from the hub when Hangup
            // completes.
            Assert.Null(Hub(call.HostId));
            await Until(() => _p.Bob.Status(call.HostId) == "Disconnected");
        }

        [Fact]
        public async Task HoldAndUnhold()
        {
            var call = await Incoming();
            await _tel.Hold(call);
            await Until(() => call.CallState == CallState.OnHold);
            await _tel.Unhold(call);
            await Until(() => call.CallState == CallState.Connected);
            await _p.Bob.Hangup(call.HostId);
        }

        [Fact]
        public async Task BlindTransfer()
        {
            var call = await Incoming();
            // TransferBlind is called with no dialing endpoint here.
            await _tel.TransferBlind(call, Num("103"), null);
            await Until(() => Hub(call.HostId) == null);
            // Extension 103 ringing shows that the transfer reached it; this is read once, after
            // the hub has dropped the call.
            Assert.Equal("Ringing", (await _p.Bob.Account.Extension("103").Presence().Get()).telephonyStatus);
            await _p.Bob.Hangup(call.HostId);
        }

        /// <summary>Bob's call on hold, and an active call to an outside number.</summary>
        private async Task<(Call Held, Call Active)> TwoCalls()
        {
            var held = await Incoming();
            await _tel.Hold(held);
            await Until(() => held.CallState == CallState.OnHold);
            // The cast gives access to CurrentState; the ten-digit number is longer than six
            // digits, so it goes out as an external call.
            var active = (RingCentralCall) await _tel.MakeCallAsync(Num("6505550199"), Ep("801"));
            // The null-conditional allows for CurrentState still being missing before the platform
            // reports a party id.
            await Until(() => active.CurrentState?.PartyId != null);
            return (held, active);
        }

        [Fact]
        public async Task TransferComplete()
        {
            var (held, active) = await TwoCalls();
            await _tel.TransferComplete(held, active);
            await Until(() => Hub(held.HostId) == null && Hub(active.HostId) == null);
            // Bob's extension shows CallConnected, so Bob and the outside party remain joined
            // after Alice has left.
            Assert.Equal("CallConnected", (await _p.Bob.Account.Extension("102").Presence().Get()).telephonyStatus);
            await _p.Bob.Hangup(held.HostId);
        }

        [Fact]
        public async Task Conference()
        {
            var (held, active) = await TwoCalls();
            await _tel.Conference(held, active);
            // After the conference, the active call leaves the hub and the held call comes back as
            // Connected.
            await Until(() => Hub(active.HostId) == null && held.CallState == CallState.Connected);
            await _p.Bob.Hangup(held.HostId);
        }

        [Fact] // the far end leaving removes a known outgoing call
        public async Task OtherExtensionsEvents()
        {
            var call = await Outgoing("801");
            await _p.Bob.Party(call.HostId).Transfer().Post(new TransferTarget { extensionNumber = "103" });
            await Until(() => Hub(call.HostId) == null);
            await _p.Bob.Hangup(call.HostId);
        }

        [Fact]
        public async Task CallHistoryWithMissedCall()
        {
            var call = await Incoming(false);
            await _p.Bob.Hangup(call.HostId);
            await Until(() => Hub(call.HostId) == null);
            // The variable is read back so the finally block can restore it, even to null.
            var zone = Environment.GetEnvironmentVariable("TZ");
            // Tokyo is nine hours off UTC, so a local time mistaken for UTC would fail the
            // five-minute check below.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo"); // a machine not in UTC
            // .NET caches the local zone, so the cache must be cleared for the changed TZ to take
            // effect, and again after restoring it.
            TimeZoneInfo.ClearCachedData();
            CallHistoryItem[] history;
            try
            {
                history = await ((CallHistoryFeature<RingCentralDevice>) _p.Device.GetFeature(FeatureType.CallHistory)).FetchCallHistory();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
            Assert.Contains(history, h => h.Direction == CallDirection.Incoming && !h.IsAnswered && h.CallerContact.Tel == "+16505550112" &&
                                          h.CalledContact.Tel == "+16505550101" && Math.Abs((h.StartTimeUtc - DateTime.UtcNow).TotalMinutes) < 5);
        }
    }
}

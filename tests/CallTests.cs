using System.Linq;
using Device.RingCentral;
using UC.Common;
using UC.Common.Device.Features;
using Xunit;

namespace Tests
{
    public class CallTests
    {
        // The calls of the device's own hub offer no hold, DTMF or recording, Answer only while ringing,
        // and an update without state data keeps the party id.
        [Fact]
        public void CallActionsAndPartialUpdate()
        {
            var hub = new RingCentralDevice().CallHub;
            var call = (RingCentralCall) hub.UpdateCall(new CallUpdateInfo("s1", CallState.Setup)
            {
                Direction = CallDirection.Incoming,
                Data = new RingCentralCall.StateObject { PartyId = "p1" }
            }, UpdateCallAction.Add);
            Assert.False(call.Actions.HasFlag(CallAction.Answer));

            hub.UpdateCall(new CallUpdateInfo("s1", CallState.Ringing), UpdateCallAction.Add);
            Assert.True(call.Actions.HasFlag(CallAction.Answer));

            hub.UpdateCall(new CallUpdateInfo("s1", CallState.Connected), UpdateCallAction.Add);
            var none = CallAction.HoldResume | CallAction.DialDTMF | CallAction.StartRecord | CallAction.StopRecord | CallAction.Answer;
            Assert.Equal(CallAction.None, call.Actions & none);
            Assert.True(call.Actions.HasFlag(CallAction.Hangup));
            Assert.Equal("p1", call.CurrentState.PartyId);
            Assert.Same(call, hub.Calls.Single());
        }
    }
}

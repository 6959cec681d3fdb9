// Stand-in for the UC client's device features (UC.Common.Device.Features): telephony, call hub, peers and call history.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UC.Common.Contacts;
using UC.Common.Graphics;
using UC.Common.Misc;

namespace UC.Common.Device.Features
{
    public enum CallState { Unknown, Setup, Proceeding, Ringing, Connected, OnHold, Parked, Hungup }
    public enum UpdateCallAction { Add }
    public enum UpdateResult { Unchanged, Changed }
    public enum MonitorResult { Valid, Invalid }

    [Flags]
    public enum CallAction
    {
        None = 0, Answer = 1, Hangup = 2, HoldResume = 4, DialDTMF = 8, StartRecord = 16, StopRecord = 32,
        Transfer = 64, Conference = 128
    }

    public class PreparedNumber
    {
        public string DialString { get; set; }
    }

    public class CallUpdateInfo
    {
        public CallUpdateInfo(string id, CallState state)
        {
            Id = id;
            CallState = state;
        }

        public string Id { get; }
        public CallState CallState { get; }
        public CallDirection? Direction { get; set; }
        public Contact Caller { get; set; }
        public Contact Called { get; set; }
        public string EndpointReplace { get; set; }
        public bool IsCallerOwner { get; set; }
        public bool IsCalledOwner { get; set; }
        public object Data { get; set; }
    }

    public interface ITelephonyFeature : IFeature
    {
        Call CreateCall(CallUpdateInfo info);
    }

    public class Call
    {
        public Call(ITelephonyFeature feature, CallUpdateInfo info)
        {
            HostId = info.Id;
            Direction = info.Direction ?? (info.IsCallerOwner ? CallDirection.Outgoing
                : info.IsCalledOwner ? CallDirection.Incoming : CallDirection.Unknown);
            Update(info);
        }

        public string HostId { get; }
        public CallState CallState { get; private set; }
        public CallDirection Direction { get; private set; }
        public Contact CallerContact { get; private set; }
        public Contact CalledContact { get; private set; }
        public IEnumerable<string> AorsOrDefault { get; private set; } = Array.Empty<string>();

        /// <summary>What the state allows; a pre-answer incoming call may be answered.</summary>
        public virtual CallAction Actions
        {
            get
            {
                switch (CallState)
                {
                    case CallState.Setup:
                    case CallState.Proceeding:
                    case CallState.Ringing:
                        return CallAction.Hangup | (Direction == CallDirection.Outgoing ? CallAction.None : CallAction.Answer);
                    case CallState.Connected:
                        return CallAction.Hangup | CallAction.HoldResume | CallAction.DialDTMF | CallAction.StartRecord |
                               CallAction.StopRecord | CallAction.Transfer | CallAction.Conference;
                    case CallState.OnHold:
                        return CallAction.Hangup | CallAction.HoldResume | CallAction.Transfer | CallAction.Conference;
                    default:
                        return CallAction.None;
                }
            }
        }

        /// <summary>Applies the fields that are set.</summary>
        public virtual UpdateResult Update(CallUpdateInfo info)
        {
            var before = (CallState, Direction, CallerContact, CalledContact, AorsOrDefault);
            if (info.CallState != CallState.Unknown) CallState = info.CallState;
            if (info.Direction.HasValue) Direction = info.Direction.Value;
            CallerContact = info.Caller ?? CallerContact;
            CalledContact = info.Called ?? CalledContact;
            if (info.EndpointReplace != null) AorsOrDefault = new[] { info.EndpointReplace };
            return before.Equals((CallState, Direction, CallerContact, CalledContact, AorsOrDefault))
                ? UpdateResult.Unchanged : UpdateResult.Changed;
        }
    }

    public class CallHub
    {
        private readonly DeviceBase _device;
        private readonly ConcurrentDictionary<string, Call> _calls = new ConcurrentDictionary<string, Call>();

        public CallHub(DeviceBase device) { _device = device; }

        public Call[] Calls => _calls.Values.ToArray();

        public Call UpdateCall(CallUpdateInfo info, UpdateCallAction action)
        {
            lock (_calls)
            {
                if (_calls.TryGetValue(info.Id, out var call))
                {
                    call.Update(info);
                    return call;
                }

                call = ((ITelephonyFeature) _device.GetFeature(FeatureType.Telephony)).CreateCall(info);
                _calls[info.Id] = call;
                return call;
            }
        }

        public bool RemoveCallByHostId(string hostId) => _calls.TryRemove(hostId, out _);

        public Call GetCallById(string hostId) => hostId != null && _calls.TryGetValue(hostId, out var c) ? c : null;
    }

    public abstract class TelephonyFeature<TDevice> : ITelephonyFeature where TDevice : DeviceBase
    {
        protected TelephonyFeature(TDevice device) { Device = device; }

        public TDevice Device { get; }
        public CallHub CallHub => Device.CallHub;

        public Task<Call> MakeCallAsync(PreparedNumber destination, DialingEndpoint endpoint) =>
            InnerMakeCallAsync(destination, endpoint);

        public Task Answer(Call call, DialingEndpoint endpoint) => InnerAnswer(call, endpoint);
        public Task Unhold(Call call) => InnerUnhold(call);

        public abstract Call CreateCall(CallUpdateInfo info);
        protected abstract Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint, string origin = null);
        protected abstract Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint);
        protected abstract Task InnerUnhold(Call call);
        public abstract Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task Hangup(Call call);
        public abstract Task Hold(Call call);
        public abstract Task Deflect(Call call, PreparedNumber destination);
        public abstract Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint);
        public abstract Task TransferComplete(Call heldcall, Call call);
        public abstract Task Conference(Call heldcall, Call call);
    }

    public class Peer
    {
        public Peer(IFeature feature, string id, Contact contact, object info, string email)
        {
            Id = id;
            Contact = contact;
            Info = info;
            Email = email;
        }

        public string Id { get; }
        public Contact Contact { get; }
        public object Info { get; set; }
        public string Email { get; }
    }

    public class PeerProfile
    {
        public string Fullname { get; set; }
        public RawImage Photo { get; set; }
    }

    public abstract class PeerFeature<TDevice> : IFeature, IDisposable where TDevice : DeviceBase
    {
        private readonly ConcurrentDictionary<string, Peer> _monitored = new ConcurrentDictionary<string, Peer>();

        protected PeerFeature(TDevice device) { Device = device; }

        public TDevice Device { get; }

        public async Task<MonitorResult> MonitorPeer(Peer peer)
        {
            peer.Info = new Bundle(new Dictionary<string, object>());
            _monitored[peer.Id] = peer;
            var result = await InnerMonitorPeer(peer);
            if (result == MonitorResult.Invalid) _monitored.TryRemove(peer.Id, out _);
            return result;
        }

        protected Peer GetMonitoredPeerById(string id) => id != null && _monitored.TryGetValue(id, out var p) ? p : null;

        public abstract Task<PeerProfile> FetchMyProfile();
        public abstract Task<PeerProfile> FetchPeerProfile(Peer peer);
        public abstract Task<Peer[]> FetchPeers();
        public abstract Task<Peer> FetchPeerById(string id);
        protected abstract Task<MonitorResult> InnerMonitorPeer(Peer peer);
        protected abstract Task InnerUnmonitorPeer(Peer peer);

        public void Dispose() => _monitored.Clear();
    }

    public class CallHistoryItem
    {
        public CallHistoryItem(string id) { Id = id; }

        public string Id { get; }
        public CallDirection Direction { get; set; }
        public DateTime StartTimeUtc { get; set; }
        public bool IsExternal { get; set; }
        public Contact CallerContact { get; set; }
        public Contact CalledContact { get; set; }
        public TimeSpan Duration { get; set; }
        public bool IsAnswered { get; set; }
    }

    public abstract class CallHistoryFeature<TDevice> : IFeature where TDevice : DeviceBase
    {
        protected CallHistoryFeature(TDevice device) { Device = device; }

        public TDevice Device { get; }

        public abstract Task<CallHistoryItem[]> FetchCallHistory();
    }
}

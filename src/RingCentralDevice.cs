/*
 * Connects the client to a RingCentral account and exposes telephony, peer presence and call
 * history features over its REST API and WebSocket notifications. The keep-alive loop builds or
 * refreshes a ConnectionObject from a saved OAuth token and stores it in Connection. The loop then
 * subscribes to presence and session events and checks the connection's health on later passes.
 * Every feature call runs under Connection's reader lock, while creation and teardown replace the
 * object through UpdateObject. ParseSubscription routes each notification to the peer feature,
 * which updates monitored peers' bundles, or to the telephony feature, which adds, updates and
 * removes calls in CallHub.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using RingCentral;
using RingCentral.Net.WebSocket;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using UC.Common.Extensions;
using UC.Common.Graphics;
using UC.Common.Localization;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.OAuth;

#pragma warning disable 4014

namespace Device.RingCentral
{
    [DeviceDescription("RingCentral", DeviceType = DeviceType.RingCentral)]
    public class RingCentralDevice : DeviceBase, IDisposable
    {
        /// <summary>
        /// Each feature is built once in the constructor and handed out by GetFeature; the peer and
        /// telephony features also receive the events that ParseSubscription dispatches.
        /// </summary>
        private readonly RingCentralTelephonyFeature _telephonyFeature;
        private readonly RingCentralPeerFeature _peerFeature;
        private readonly RingCentralCallHistoryFeature _callHistoryFeature;

        /// <summary>
        /// Built by InnerLoad from the load configuration; KeepAliveProc casts arg.InitialState
        /// back to this type and passes it to CreateConnectionIfNeeded, where ExternalTel becomes
        /// the owner's external contact number.
        /// </summary>
        private class RingStartupInfo
        {
            public string Server { get; set; }
            public string ExternalTel { get; set; } = "";
        }

        /// <summary>
        /// Set from the extension's id on every new connection; ParseSubscription looks for it in
        /// the event path to tell this extension's session events from account-wide ones.
        /// </summary>
        private string ExtensionId;
        public const string RingCentralDeviceId = "RingCentral";

        /// <summary>
        /// Ids of the configured dialing endpoints, filled by InnerLoad; GetAorFromCall maps any
        /// device id outside this list to RingCentralDeviceId.
        /// </summary>
        private string[] EndPointIds;
        private bool HasRingCentral;

        /// <summary>
        /// Holds the live ConnectionObject, or null when disconnected. API calls run inside
        /// ReaderLock/ReaderLockForResult against the current object, while
        /// CreateConnectionIfNeeded and DropConnection swap it through UpdateObjectForResult and
        /// UpdateObject.
        /// </summary>
        private AsyncLocked<ConnectionObject> Connection
        {
            get;
        } = new AsyncLocked<ConnectionObject>();

        /// <summary>
        /// Subscribes to this extension's detailed presence, to its own telephony sessions and to all
        /// telephony sessions on the account. Returns false instead of throwing on a REST error.
        /// </summary>
        public Task MonitorMe()
        {
            return Connection.ReaderLockForResult(async r =>
            {
                try
                {
                    // All three paths share one callback, so ParseSubscription has to tell the
                    // events apart by their event string.
                    await r.WsExtension.Subscribe(new[]
                    {
                        $"/restapi/v1.0/account/~/extension/~/presence?detailedTelephonyState=true&sipData=true",
                        $"/restapi/v1.0/account/~/extension/~/telephony/sessions",
                        $"/restapi/v1.0/account/~/telephony/sessions"
                    }, (str) => {
                        // The connection that made the subscription is passed along, so later API
                        // calls in the handlers use the same client.
                        ParseSubscription(r, str);
                    });

                    return true;
                }
                catch (RestException e)
                {
                    Logger.Error("Could not subscribe to me: " + e.Message);
                    return false;
                }
            });

        }

        /// <summary>
        /// Parses the JSON notification, reads its "event" path and dispatches on substrings. The
        /// extension-specific session check must come before the general "telephony/sessions"
        /// check, because an extension's session path also contains that text. Example: a path
        /// ending "extension/&lt;ExtensionId&gt;/telephony/sessions" goes to
        /// ProcessTelephonyEventAsync, while "account/~/telephony/sessions" falls to
        /// ProcessTelephonyEventOtherAsync. Presence paths subscribed by InnerMonitorPeer also
        /// carry the detailedTelephonyState query, so they reach ProcessPresenceEvent too. An event
        /// matching no branch is ignored.
        /// </summary>
        private async void ParseSubscription(ConnectionObject r, string str)
        {
            var jobj = JToken.Parse(str);
            var eventStr = jobj.Value<string>("event");

            if (eventStr.Contains("presence?detailedTelephonyState", StringComparison.OrdinalIgnoreCase))
            {
                var ev = jobj.ToObject<DetailedExtensionPresenceWithSIPEvent>();
                _peerFeature.ProcessPresenceEvent(ev.body);
            }
            else if (eventStr.Contains($"extension/{ExtensionId}/telephony/sessions",
                StringComparison.OrdinalIgnoreCase))
            {
                // Session events are written raw to the data log before deserialisation.
                DataLogger.Log(DeviceType.RingCentral.ToString(), DataDirection.Read, str);
                var ev = jobj.ToObject<ExtensionTelephonySessionsEvent>();
                await _telephonyFeature.ProcessTelephonyEventAsync(r, ev.body);
            }
            else if (eventStr.Contains($"telephony/sessions",
                StringComparison.OrdinalIgnoreCase))
            {
                DataLogger.Log(DeviceType.RingCentral.ToString(), DataDirection.Read, str);
                var ev = jobj.ToObject<ExtensionTelephonySessionsEvent>();
                await _telephonyFeature.ProcessTelephonyEventOtherAsync(r, ev.body);
            }

        }

        /// <summary>
        /// Groups one connection's REST client, WebSocket extension, token expiry and startup info,
        /// so all of them are swapped together in Connection. Dispose releases the REST client.
        /// </summary>
        private class ConnectionObject
        {
            public ConnectionObject(RestClient restClient, WebSocketExtension wsExtension,
                DateTime tokenExpiresAt, RingStartupInfo state)
            {
                RestClient = restClient;
                WsExtension = wsExtension;
                TokenExpiresAt = tokenExpiresAt;
                StartupInfo = state;
            }

            public RestClient RestClient { get; }
            public WebSocketExtension WsExtension { get; }
            /// <summary>
            /// UTC time computed at creation from the token's expires_in; CreateConnectionIfNeeded
            /// refreshes once less than 900 seconds remain.
            /// </summary>
            public DateTime TokenExpiresAt { get; }
            public RingStartupInfo StartupInfo { get; }

            public void Dispose()
            {
                RestClient.Dispose();
            }
        }

        #region Call history feature

        private class RingCentralCallHistoryFeature : CallHistoryFeature<RingCentralDevice>
        {
            public RingCentralCallHistoryFeature(RingCentralDevice device) : base(device)
            {
            }


            /// <summary>
            /// Lists the user's call log from 30 days back in one List call and maps each record to
            /// a CallHistoryItem.
            /// </summary>
            public override Task<CallHistoryItem[]> FetchCallHistory()
            {
                return Device.Connection.ReaderLockForResult(async o =>
                {
                    var par = new ReadUserCallLogParameters();
                    // The start date is sent as an ISO-8601 UTC string with milliseconds and a
                    // trailing Z.
                    par.dateFrom = DateTime.UtcNow.AddDays(-30).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    return (await o.RestClient.Restapi("v1.0").Account().Extension().CallLog().List(par)).records
                        .Select(s =>
                        {
                            var item = new CallHistoryItem(s.id)
                            {
                                Direction = (s.direction?.Equals("Outbound", StringComparison.OrdinalIgnoreCase) ??
                                             false)
                                    ? CallDirection.Outgoing
                                    : CallDirection.Incoming,
                                StartTimeUtc = DateTime.Parse(s.startTime, null, DateTimeStyles.AdjustToUniversal),
                                IsExternal = true,
                                CallerContact = Device.CreateContact(new ContactInfo(
                                    s.from.phoneNumber ?? s.from.extensionNumber,
                                    s.from.name)),
                                CalledContact = Device.CreateContact(
                                    new ContactInfo(
                                        s.to.phoneNumber ?? s.to.extensionNumber,
                                        s.to.name))
                            };
                            // Duration and answered state are set only when a duration is present.
                            // IsAnswered is false only when result is exactly "Missed"
                            // (case-sensitive), so any other result counts as answered.
                            if (s.duration.HasValue)
                            {
                                item.Duration = TimeSpan.FromSeconds(s.duration.Value);
                                item.IsAnswered = s.result != "Missed";
                                item.IsExternal = true;
                            }

                            return item;
                        }).ToArray();
                });
            }
        }
        #endregion

        #region Peer feature

        /// <summary>
        /// Builds the peer list from the account's extensions and keeps monitored peers' presence
        /// bundles current, first from a REST presence query and then from WebSocket presence
        /// events.
        /// </summary>
        private class RingCentralPeerFeature : PeerFeature<RingCentralDevice>
        {
            public override async Task<PeerProfile> FetchMyProfile()
            {
                // A null peer makes FetchPeerProfile use "~", which the RingCentral REST path
                // takes as the current extension.
                return await FetchPeerProfile(null);
            }

            public override async Task<PeerProfile> FetchPeerProfile(Peer peer)
            {
                return await Device.Connection.ReaderLockForResult(async r =>
                {
                    var id = peer?.Id ?? "~";
                    byte[] picBytes = null;
                    var ext = await r.RestClient.Restapi("v1.0").Account().Extension(id).Get();
                    // A failed image fetch is swallowed, so the profile still returns with a null
                    // photo; a failure of the extension Get above is not caught and propagates.
                    try
                    {
                        picBytes = await r.RestClient.Restapi("v1.0").Account().Extension(id).ProfileImage().Get();
                    }
                    catch (Exception)
                    {
                    }

                    return new PeerProfile
                    {
                        Fullname = ext.name,
                        Photo = picBytes.IfNull<byte[], RawImage>(() => null, bytes => new RawImage(bytes))
                    };
                });
            }

            /// <summary>
            /// Subscribes to the peer's presence events, then reads its current presence once, so
            /// the bundle is filled before the first event arrives. A RestException from either
            /// call returns Invalid. The subscription callback goes through ParseSubscription,
            /// which routes it to ProcessPresenceEvent.
            /// </summary>
            protected override Task<MonitorResult> InnerMonitorPeer(Peer peer)
            {
                return Device.Connection.ReaderLockForResult(async r =>
                {
                    var path = "/restapi/v1.0/account/~/extension/{0}/presence?detailedTelephonyState=true&sipData=true"
                        .FormatWith(peer.Id);
                    try
                    {
                        await r.WsExtension.Subscribe(new[] { path },
                            signal => { Device.ParseSubscription(r, signal); });

                        var presence = await r.RestClient.Restapi("v1.0")
                            .Account("~").Extension(peer.Id).Presence().Get();

                        var bundle = GetPresenceBundle(presence.telephonyStatus, presence.meetingStatus,
                            presence.userStatus, presence.dndStatus, presence.activeCalls);

                        var monitoredPeer = GetMonitoredPeerById(peer.Id);
                        ((Bundle) monitoredPeer.Info).UpdateFrom(bundle);
                    }
                    catch (RestException)
                    {
                        return MonitorResult.Invalid;
                    }

                    return MonitorResult.Valid;
                });
            }

            protected override Task InnerUnmonitorPeer(Peer peer)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Maps RingCentral presence strings to a Bundle. The telephony status sets the hook
            /// state, and unknown or null values leave it On. A meeting status of "Connected" gives
            /// InAMeeting, otherwise Offline. Online means the user status is "Available" or
            /// "Online". Either DND status that refuses calls overrides the hook state with Busy.
            /// Example: "CallConnected" with "TakeAllCalls" and one Inbound call gives Off,
            /// Incoming and the caller as the other party.
            /// </summary>
            private Bundle GetPresenceBundle(string telephonyStatus, string meetingStatus, string userStatus,
                string dndStatus, ActiveCallInfo[] activeCalls)
            {
                var hookState = HookState.On;
                var dir = CallDirection.Unknown;

                var avail = Availability.Offline;
                bool online = false;
                Contact otherParty = null;

                switch (telephonyStatus)
                {
                    case "CallConnected":
                        hookState = HookState.Off;
                        break;
                    case "Ringing":
                        hookState = HookState.Ringing;
                        break;
                    case "OnHold":
                    case "ParkedCall":
                        hookState = HookState.OffHold;
                        break;
                    case "NoCall":
                        break;
                }

                if (meetingStatus == "Connected")
                {
                    avail = Availability.InAMeeting;
                }

                online = userStatus == "Available" || userStatus == "Online";

                if (dndStatus == "DoNotAcceptAnyCalls" || dndStatus == "DoNotAcceptDepartmentCalls")
                {
                    hookState = HookState.Busy;
                }

                
                // Active calls are read only when the hook state is not On, so "NoCall" without
                // DND skips them. A DND Busy state still reads them. Each call overwrites dir and
                // otherParty, so the last call in the array wins, and an outbound call also sets
                // Ringing.
                if (hookState != HookState.On && activeCalls != null)
                {
                    foreach (var activeCall in activeCalls)
                    {
                        if (activeCall.direction == "Inbound")
                        {
                            dir = CallDirection.Incoming;
                            otherParty = Device.CreateContact(new ContactInfo(activeCall.from, activeCall.fromName));
                        }
                        else
                        {
                            hookState = HookState.Ringing;
                            dir = CallDirection.Outgoing;
                            otherParty = Device.CreateContact(new ContactInfo(activeCall.to, activeCall.toName));
                        }
                    }
                }

                return new Bundle(new Dictionary<string, object>
                {
                    { "HookState", hookState },
                    { "DirectionState", dir },
                    { "Availability", avail },
                    { "OtherParty", otherParty },
                    { "IsOnline", online }
                });
            }


            public RingCentralPeerFeature(RingCentralDevice parent) : base(parent)
            {
            }

            /// <summary>
            /// Pages through the extensions 100 at a time and stops on a null, empty or short page.
            /// Example: 230 extensions take three requests (100, 100, 30). With exactly 200, a
            /// third request returns an empty page and ends the loop.
            /// </summary>
            public override Task<Peer[]> FetchPeers()
            {
                return Device.Connection.ReaderLockForResult(async o =>
                {
                    var res = new List<GetExtensionListInfoResponse>();
                    var par = new ListExtensionsParameters()
                    {
                        perPage = 100
                    };
                    int page = 1;
                    while (page < Int32.MaxValue)
                    {
                        par.page = page;
                        var r = await o.RestClient.Restapi("v1.0").Account().Extension().List(par, null);
                        if (r.records == null)
                            break;
                        res.AddRange(r.records);
                        if (r.records.Any() == false || r.records.Length < 100)
                            break;

                        page++;
                    }

                    return res.Select(s =>
                    {
                        // Extensions without an extension number give null here and are removed by
                        // the Where below.
                        if (s.extensionNumber == null)
                            return null;

                        // The peer id is the extension id as a string. A null department becomes
                        // an empty string, while a null email is passed as it is.
                        return new Peer(this, s.id.ToString(),
                            Device.CreateContact(new ContactInfo(s.extensionNumber, s.name, s.id.ToString())
                            {
                                InternalInfo =
                                new ContactInfo.InternalContactInfo
                                {
                                    Department = s.contact.department ?? "",
                                    Email = s.contact.email
                                }
                            }), null, s.contact.email);
                    }).Where(w => w != null).ToArray();
                });
            }

            public override Task<Peer> FetchPeerById(string id)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Writes the presence summary to the console, then updates only peers that are already
            /// monitored; events for any other extension are dropped.
            /// </summary>
            public void ProcessPresenceEvent(DetailedExtensionPresenceWithSIPEventBody body)
            {
                Console.WriteLine(
                    $"Ext: {body.extensionId}, Tel: {body.telephonyStatus}, User: {body.userStatus}, Pres: {body.presenceStatus}");
                var id = body.extensionId;

                var p = GetMonitoredPeerById(id);
                if (p == null)
                    return;

                var fromPresence = GetPresenceBundle(
                    body.telephonyStatus, body.meetingStatus, body.userStatus,
                    body.dndStatus, body.activeCalls);

                (p.Info as Bundle).UpdateFrom(fromPresence);
            }

        }

        #endregion

        #region Telephony

        private class RingCentralTelephonyFeature : TelephonyFeature<RingCentralDevice>
        {
            /// <summary>
            /// Session id of the last "Remote:" RingOut call. Events for that session are skipped
            /// until it hangs up, and while it is set, other sessions are treated as outgoing with
            /// from and to swapped.
            /// </summary>
            private string remoteCallId;

            public RingCentralTelephonyFeature(RingCentralDevice device) : base(device)
            {
            }

            public override Call CreateCall(CallUpdateInfo info)
            {
                return new RingCentralCall(this, info);
            }

            /// <summary>
            /// Chooses how to place the call from the endpoint id. A dial string longer than 6
            /// characters is treated as an external number and converted to E.164 using the owner's
            /// external area. Anything shorter is sent as an extension. Example: "201" stays an
            /// extension with dialNumber null, while a 10-digit string gives ext null and an E.164
            /// dialNumber.
            /// </summary>
            protected override Task<Call> InnerMakeCallAsync(PreparedNumber destination, DialingEndpoint dialingEndpoint,
                string origin = null)
            {
                string id = null;
                return Device.Connection.ReaderLockForResult(async r =>
                {
                    string ext = destination.DialString;

                    string dialNumber = null;
                    if (ext.Length > 6)
                    {
                        ext = null;
                        var pn = AreaProvider.Default.CreateNumber(destination.DialString,
                            (Device.OwnerContactExt as ExternalContact)?.Number?.Area);
                        dialNumber = pn.E164;
                    }

                    // RingOut rings the endpoint's line number first, then the destination; the
                    // RingOut id becomes the CallHub id of the call added below.
                    if (dialingEndpoint.Id.StartsWith("RingOut:"))
                    {
                        var req = new MakeRingOutRequest
                        {
                            from = new MakeRingOutCallerInfoRequestFrom { phoneNumber = dialingEndpoint.LineId },
                            to = new MakeRingOutCallerInfoRequestTo { phoneNumber = dialNumber ?? ext }
                        };
                        var res = await r.RestClient.Restapi("v1.0").Account().Extension().RingOut().Post(req);
                        id = res.id;
                    }
                    else if (dialingEndpoint.Id.StartsWith("Remote:"))
                    {
                        var req = new MakeRingOutRequest
                        {
                            from = new MakeRingOutCallerInfoRequestFrom { phoneNumber = dialingEndpoint.LineId },
                            to = new MakeRingOutCallerInfoRequestTo { phoneNumber = dialNumber ?? ext }
                        };
                        var res = await r.RestClient.Restapi("v1.0").Account().Extension().RingOut().Post(req);
                        remoteCallId = res.id;
                        return null;
                    }
                    else if (dialingEndpoint.Id == RingCentralDeviceId)
                    {
                        string path = "rcapp";
                        switch (Device.LoadInfo.PlatformVersion)
                        {
                            case "3420":
                                path = "officeathand";
                                break;
                            case "7710":
                                path = "com.bt.cloudwork.app";
                                break;
                            case "2110":
                                path = "com.rainbowoffice.app";
                                break;
                            case "7310":
                                path = "rctelus";
                                break;
                            case "2020":
                                path = "unifyoffice";
                                break;
                            case "7010":
                                path = "com.ringcentral.vodafonebusiness.app";
                                break;
                        }

                        var uri = $"{path}://r/call?number={destination.DialString}";
                        if (UcEnvironment.NoUi)
                            throw new MakeCallThroughUiException(uri);
                        else
                            Process.Start(uri);
                        return null;
                    }
                    else
                    {
                        // CallOut rings the chosen device; only one of extensionNumber and
                        // phoneNumber is non-null, following the length rule above.
                        var mocr = new MakeCallOutRequest
                        {
                            from = new MakeCallOutCallerInfoRequestFrom { deviceId = dialingEndpoint.Id },
                            to = new MakeCallOutCallerInfoRequestTo { extensionNumber = ext, phoneNumber = dialNumber }
                        };

                        var res = await r.RestClient.Restapi("v1.0").Account().Telephony().CallOut()
                            .Post(mocr);

                        // The session id is used as the call's host id, which matches the
                        // telephonySessionId of later session events for this call.
                        id = res.session.id;
                    }

                    // The call is added in Setup as caller-owned; later session events with the
                    // same id update this entry.
                    var call = Device.CallHub.UpdateCall(new CallUpdateInfo(id, CallState.Setup)
                    {
                        IsCallerOwner = true,
                        Called = Contact.Create(new ContactInfo(dialNumber ?? ext, null))
                    }, UpdateCallAction.Add);

                    return call;
                });
            }

            public override Task<Call> FeatureCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            public override Task<Call> PickupCall(PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                throw new NotSupportedException();
            }

            protected override Task InnerAnswer(Call call, DialingEndpoint dialingEndpoint)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var cc = (RingCentralCall) call;
                    // The party id comes from the StateObject that ProcessTelephonyEventAsync
                    // stores for the call; a null CurrentState gives a null party id.
                    var req = new AnswerTarget { deviceId = dialingEndpoint.Id };
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(call.HostId)
                        .Parties(cc.CurrentState?.PartyId).Answer().Post(req);
                    return Task.FromResult(true);
                });
            }

            public override Task Hangup(Call call)
            {
                return Device.Connection.ReaderLockForResult<bool>(async r =>
                {
                    // Deleting the session ends it for every party; the call is then removed from
                    // CallHub, and that removal result becomes the task's result.
                    await r.RestClient.Restapi("v1.0").Account().Telephony().Sessions(call.HostId).Delete();
                    return CallHub.RemoveCallByHostId(call.HostId);
                });
            }

            public override Task Hold(Call call)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var cc = (RingCentralCall) call;
                    // "Auto" is passed as the hold protocol for the party.
                    var req = new HoldCallPartyRequest { proto = "Auto" };
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(call.HostId)
                        .Parties(cc.CurrentState?.PartyId).Hold().Post(req);

                    return Task.FromResult(true);
                });
            }

            protected override Task InnerUnhold(Call call)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var cc = (RingCentralCall) call;
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(call.HostId)
                        .Parties(cc.CurrentState?.PartyId).Unhold().Post();

                    return Task.FromResult(true);
                });
            }

            public override Task Deflect(Call call, PreparedNumber destination)
            {
                throw new NotSupportedException();
            }

            public override Task TransferBlind(Call call, PreparedNumber destination, DialingEndpoint dialingEndpoint)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var cc = (RingCentralCall) call;
                    string dialNumber = destination.DialString;
                    var req = new TransferTarget();
                    // Uses the same length rule as InnerMakeCallAsync: more than 6 characters is
                    // sent as a phone number, otherwise as an extension number. Example: "1234" is
                    // transferred to extension 1234.
                    if (dialNumber.Length > 6)
                    {
                        req.phoneNumber = dialNumber;
                    }
                    else {
                        req.extensionNumber = dialNumber;
                    }
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(cc.HostId)
                        .Parties(cc.CurrentState?.PartyId).Transfer().Post(req);
                    return Task.FromResult(true);
                });
            }

            public override Task TransferComplete(Call heldcall, Call call)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var holdCall = (RingCentralCall) heldcall;
                    var activeCall = (RingCentralCall) call;
                    var dialString = call.CalledContact.DialString;
                    // The bridge joins the held call's party with the active call's session and
                    // party.
                    var req = new BridgeTargetRequest();
                    req.telephonySessionId = activeCall.HostId;
                    req.partyId = activeCall.CurrentState?.PartyId;
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(holdCall.HostId)
                        .Parties(holdCall.CurrentState?.PartyId).Bridge().Post(req);
                    return Task.FromResult(true);
                });
            }

            public override Task Conference(Call heldcall, Call call)
            {
                return Device.Connection.ReaderLockForResult(r =>
                {
                    var holdCall = (RingCentralCall) heldcall;
                    var activeCall = (RingCentralCall) call;
                    var dialString = call.CalledContact.DialString;
                    // The active call's session and party are brought into the held call's
                    // session.
                    var req = new AddPartyRequest();
                    req.sessionId = activeCall.HostId;
                    req.partyId = activeCall.CurrentState?.PartyId;
                    r.RestClient.Restapi("v1.0").Account().Telephony()
                        .Sessions(holdCall.HostId)
                        .Parties(holdCall.CurrentState?.PartyId).BringIn().Post(req);
                    return Task.FromResult(true);
                });
            }

            /// <summary>
            /// Handles this extension's session events and reads only the first party. Events whose
            /// first party has no extensionId are ignored. A hangup is checked before the
            /// remoteCallId skip, so the remote RingOut's own hangup still clears the field.
            /// </summary>
            internal async Task ProcessTelephonyEventAsync(ConnectionObject r,
                TelephonySessionsEventBody body)
            {
                if (!StringExtensions.IsNullOrEmpty(body.parties[0].extensionId))
                {
                    var callId = body.telephonySessionId;

                    string endpoint = null;
                    var fromTel = GetTel(body.parties[0]?.from?.phoneNumber);
                    var fromName = body.parties[0]?.from?.name;
                    var toTel = GetTel(body.parties[0]?.to?.phoneNumber);
                    var toName = body.parties[0]?.to?.name;

                    // Status codes are looked up ignoring case; a code missing from the map gives
                    // Unknown.
                    var state = StringToCallStateMap.GetValueOrDefault(body.parties[0].status.code,
                        CallState.Unknown);

                    if (state == CallState.Hungup)
                    {
                        // Removal is scheduled 500 ms later without awaiting, so the handler
                        // returns at once.
                        Task.Run(async () =>
                        {
                            await Task.Delay(500);
                            CallHub.RemoveCallByHostId(callId);
                        });
                        if (callId == remoteCallId)
                            remoteCallId = null;
                        return;
                    }

                    if (callId == remoteCallId)
                        return;

                    var direction = body.parties[0]?.direction;

                    // An inbound first party means the call came in; this sets the direction
                    // below, while the IsCallerOwner flag sent to CallHub is taken from the number
                    // comparison instead.
                    var isCallerOwner = direction == "Inbound";


                    if (remoteCallId != null)
                    {
                        isCallerOwner = false;
                        toTel = GetTel(body.parties[0]?.from?.phoneNumber);
                        toName = body.parties[0]?.from?.name;
                        fromTel = GetTel(body.parties[0]?.to?.phoneNumber);
                        fromName = body.parties[0]?.to?.name;

                    }

                    var call = CallHub.GetCallById(callId);
                    // An outgoing call already in Setup stays in Setup when this event reports it
                    // Connected. Example: a call placed through InnerMakeCallAsync gets
                    // "Answered", and the update still says Setup.
                    if (!isCallerOwner && state == CallState.Connected && call != null &&
                        call.CallState == CallState.Setup)
                    {
                        state = CallState.Setup;
                    }

                    // For incoming calls, Setup and Proceeding are both shown as Ringing.
                    if (isCallerOwner)
                    {
                        if (state == CallState.Setup || state == CallState.Proceeding)
                        {
                            state = CallState.Ringing;
                        }
                    }

                    // The endpoint is looked up for a known call with an empty AOR list or for any
                    // connected state. A null AOR list makes the comparison false.
                    if ((call != null && call.AorsOrDefault?.Count() == 0) || state == CallState.Connected)
                    {
                        endpoint = await GetAorFromCall(r, callId);
                    }


                    // The owner flags compare the numbers with the owner's external number. The
                    // party id is stored in Data so that Answer, Hold, Unhold and the transfers
                    // can address the party later.
                    var info = new CallUpdateInfo(callId, state)
                    {
                        Direction = isCallerOwner ? CallDirection.Incoming : CallDirection.Outgoing,
                        Caller = Device.CreateContact(new ContactInfo(fromTel, fromName)),
                        Called = Device.CreateContact(new ContactInfo(toTel, toName)),
                        EndpointReplace = endpoint,
                        IsCallerOwner = fromTel == Device.OwnerContactExt.Tel,
                        IsCalledOwner = toTel == Device.OwnerContactExt.Tel,
                        Data = new RingCentralCall.StateObject()
                        {
                            PartyId = body.parties[0]?.id,
                        },
                    };

                    CallHub.UpdateCall(info, UpdateCallAction.Add);
                }
            }

            /// <summary>
            /// Finds the device taking part in the session from the detailed active-call list. The
            /// first leg with a from device wins, then a to device, then a RingOut leg, which maps to
            /// the "RingOut:" endpoint. A device not among the configured endpoints maps to
            /// RingCentralDeviceId. Any error gives null.
            /// </summary>
            private async Task<string> GetAorFromCall(ConnectionObject r, string telephonySessionId)
            {
                string aor = null;
                try {
                    var calls = r.RestClient.Restapi("v1.0")
                        .Account().Extension().ActiveCalls();
                    var res = await calls.Get(new ListExtensionActiveCallsParameters { view = "Detailed" });
                    // Only the record with the matching session id is searched, and the outer loop
                    // stops right after it.
                    foreach (var rec in res?.records)
                    {
                        if (rec.telephonySessionId == telephonySessionId)
                        {
                            foreach (var leg in rec.legs)
                            {
                                if (leg.from?.device != null)
                                {
                                    aor = leg.from.device.id;
                                    break;
                                }

                                if (leg.to?.device != null)
                                {
                                    aor = leg.to.device.id;
                                    break;
                                }

                                if (leg.internalType == "RingOut")
                                {
                                    // A RingOut leg maps to the first configured "RingOut:"
                                    // endpoint, or to "RingOut" when none exists; the check below
                                    // then turns that fallback into RingCentralDeviceId.
                                    aor = Device.EndPointIds.FirstOrDefault(e => e.StartsWith("RingOut:")) ?? "RingOut";
                                    break;
                                }
                            }

                            break;
                        }
                    }

                    if (aor != null && !Device.EndPointIds.Contains(aor))
                        aor = RingCentralDeviceId;

                    return aor;
                }
                catch (Exception) {
                    return null;
                }
            }

            /// <summary>
            /// Account-wide session events only touch calls already in CallHub that are neither
            /// Ringing nor Incoming. A hangup removes the call at once. A Connected state refreshes
            /// its endpoint, and all other states are ignored.
            /// </summary>
            internal async Task ProcessTelephonyEventOtherAsync(ConnectionObject r,
                TelephonySessionsEventBody body)
            {
                var other = CallHub.GetCallById(body.telephonySessionId);
                if (other == null || other.CallState == CallState.Ringing)
                    return;

                if (other.Direction == CallDirection.Incoming)
                    return;

                var otherstate = StringToCallStateMap.GetValueOrDefault(body.parties[0].status.code,
                    CallState.Unknown);

                if (otherstate == CallState.Hungup)
                {
                    CallHub.RemoveCallByHostId(body.telephonySessionId);
                }
                else if (otherstate == CallState.Connected)
                {
                    var endpoint = await GetAorFromCall(r, body.telephonySessionId);
                    var info = new CallUpdateInfo(body.telephonySessionId, otherstate)
                    {
                        EndpointReplace = endpoint
                    };
                    CallHub.UpdateCall(info, UpdateCallAction.Add);
                }
            }

            private static string GetTel(string str)
            {
                return str;
            }
        }

        //콜 State

        private static readonly Dictionary<string, CallState> StringToCallStateMap =
            new Dictionary<string, CallState>(StringComparer.OrdinalIgnoreCase)
            {
                {"Setup", CallState.Setup}, //new call attempt or an incoming call is reported
                {"Proceeding", CallState.Proceeding}, //Outbound call
                {"Answered", CallState.Connected}, //Call is in answered state by any party
                {"Hold", CallState.OnHold}, //Call is in a Hold state, but the Hold media is not played yet
                {"Parked", CallState.Parked},
                {"Voicemail", CallState.Hungup}, //Inbound Voicemail call
                {"Disconnected", CallState.Hungup}, //Party is disconnected from the call
                {"Gone", CallState.Hungup}
                //Call session becomes deleted (all parties are disconnected)
            };


        #endregion 

        /// <summary>
        /// Each pass schedules the next one 10 seconds later. A new connection is subscribed before
        /// ReadyState(true), so ready is reported only after MonitorMe completes. An existing
        /// connection gets a health check that fetches the extension.
        /// </summary>
        protected override async Task KeepAliveProc(KeepAliveState arg)
        {
            var state = (RingStartupInfo) arg.InitialState;

            arg.NextIterationDelay = 10000;
            try
            {
                var isnew = await CreateConnectionIfNeeded(state);
                if (isnew)
                {
                    await MonitorMe();

                    ReadyState(true);
                }
                else
                {
                    await Connection.ReaderLock(async r =>
                    {
                        try
                        {
                            await (r.RestClient.Restapi("v1.0").Account().Extension().Get() ?? Task.CompletedTask);
                        }
                        catch
                        {
                            // A failed health check asks for an early keep-alive pass and drops the
                            // connection below, so that the next pass rebuilds it.
                            ForceKeepAlive();
                            throw;
                        }
                    }, false);
                }

            }
            catch
            {
                // Any failure in creation, subscription or the health check drops the connection
                // and sets the not-ready state before the exception reaches the keep-alive loop.
                await DropConnection();
                throw;
            }

        }

        /// <summary>
        /// Returns true only when a new ConnectionObject was built. An existing connection with at
        /// least 900 seconds of token life is kept unchanged. Example: with 600 seconds left, the
        /// token is refreshed and saved, the old object is disposed and a new one is built.
        /// </summary>
        private Task<bool> CreateConnectionIfNeeded(RingStartupInfo state)
        {
            return Connection.UpdateObjectForResult(async old =>
            {
                if (old != null)
                {
                    if ((old.TokenExpiresAt - DateTime.UtcNow).TotalSeconds < 900)
                    {
                        await old.RestClient.Refresh().ConfigureAwait(false);

                        // The save comes before the rebuild below, which reads its token through
                        // ExecuteWithOAuthTokenFromPreferences under the same RingCentralDeviceId.
                        OAuthFlow.SaveAcessTokenToPreferences(
                            new AccessToken(old.RestClient.token.access_token,
                                old.RestClient.token.refresh_token,
                                TimeSpan.FromSeconds(old.RestClient.token.expires_in.Value)),
                            RingCentralDeviceId);

                        old.Dispose();
                    }
                    else
                    {
                        return Tuple.Create(false, old);
                    }
                }

                RestClient restClient = null;
                WebSocketExtension wsExtension;
                try
                {
                    var res = await OAuthFlow.ExecuteWithOAuthTokenFromPreferences(
                        async (token) =>
                        {
                            RestClient rc = null;
                            try
                            {
                                rc = RingCentralProvider.CreateClient();
                                rc.token = new TokenInfo
                                {
                                    access_token = token.Value,
                                    expires_in = token.ExpiresInSeconds,
                                    refresh_token = token.RefreshToken,
                                };
                                var ext = await rc.Restapi("v1.0").Account().Extension().Get();

                                return Tuple.Create(rc, ext);
                            } catch(Exception e)
                            {
                                rc?.Dispose();
                                if(e is RestException re && re.httpResponseMessage.StatusCode != System.Net.HttpStatusCode.Unauthorized) {
                                    throw new CancelOAuthFlowException(e);
                                }
                                throw;
                            }
                        }, OAuthParams.FromBranding(), RingCentralDeviceId);

                    restClient = res.Item1;

                    // The WebSocket extension is created per connection in debug mode and
                    // installed only after the token has worked.
                    wsExtension = new WebSocketExtension(new WebSocketOptions {debugMode = true});
                    await restClient.InstallExtension(wsExtension);

                    var info = res.Item2;

                    // The extension id and both owner contacts are replaced on every new
                    // connection.
                    ExtensionId = info.id.ToString();
                    OwnerContactInt = CreateContact(new ContactInfo(info.extensionNumber, info.name)
                    {
                        InternalInfo = new ContactInfo.InternalContactInfo
                        {
                            Email = info.contact.email,
                            Department = info.contact.department
                        }
                    });

                    // The external owner contact uses the configured ExternalTel, which defaults
                    // to an empty string. The telephony feature compares call numbers with it and
                    // takes its area for external dialling.
                    var tel = state.ExternalTel;
                    OwnerContactExt = CreateContact(new ContactInfo(tel, info.name));

                    // Expiry is the current UTC time plus the token's expires_in seconds, which
                    // drives the 900-second refresh check above.
                    return Tuple.Create(true, new ConnectionObject(restClient, wsExtension,
                        DateTime.UtcNow.AddSeconds(restClient.token.expires_in.Value), state));
                }
                catch
                {
                    restClient?.Dispose();
                    throw;
                }
            }, (obj, exception) =>
            {
                obj?.Dispose();
                return Task.FromResult<ConnectionObject>(null);
            }
            );
        }


        /// <summary>
        /// Records the ids of the configured dialing endpoints and returns the startup info that
        /// KeepAliveProc later reads.
        /// </summary>
        protected override Task<object> InnerLoad(DeviceLoadInfo cfg)
        {
            EndPointIds = cfg.DialingEndpoints.ToEnumerableWithNullCheck().Select(s => s.Id).ToArray();
            HasRingCentral = EndPointIds.Contains(RingCentralDeviceId);

            return Task.FromResult((object) new RingStartupInfo
            {
                Server = cfg.Host,
                ExternalTel = cfg.ExternalTel
            });
        }

        protected override Task InnerUnload(bool reset)
        {
            return DropConnection();
        }

        /// <summary>
        /// Disposes and clears the current connection. ReadyState(false) runs in finally, so the
        /// device is marked not ready even if disposal throws.
        /// </summary>
        private async Task DropConnection(HookState hookState = HookState.Off)
        {
            try
            {
                await Connection.UpdateObject(o =>
                {
                    o?.Dispose();
                    return Task.FromResult<ConnectionObject>(null);
                });
            }
            finally
            {
                ReadyState(false, hookState);
            }
        }

        /// <summary>
        /// Only the peer feature is disposed here.
        /// </summary>
        public void Dispose()
        {
            _peerFeature?.Dispose();
        }

        public RingCentralDevice() : base(DeviceType.RingCentral)
        {
            _telephonyFeature = new RingCentralTelephonyFeature(this);
            _peerFeature = new RingCentralPeerFeature(this);
            _callHistoryFeature = new RingCentralCallHistoryFeature(this);
        }

        /// <summary>
        /// Feature types other than these three give null.
        /// </summary>
        public override IFeature GetFeature(FeatureType type)
        {
            switch (type)
            {
                case FeatureType.Telephony: return _telephonyFeature;
                case FeatureType.PeerAvailability: return _peerFeature;
                case FeatureType.CallHistory: return _callHistoryFeature;
            }

            return null;
        }
    }
}

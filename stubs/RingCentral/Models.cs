// Stand-in for the RingCentral SDK's definitions: the request and response shapes, with the fields the module uses.
namespace RingCentral
{
    /// <summary>
    /// Members here are public fields where the SDK's models declare properties; Newtonsoft.Json
    /// reads and writes both.
    /// </summary>
    public class TokenInfo { public string access_token, refresh_token; public long? expires_in; }
    public class IdInfo { public string id; }
    public class RecordsResponse<T> { public T[] records; }
    public class GetAccountInfoResponse { public string id, mainNumber; public ServiceInfo serviceInfo; }
    public class ServiceInfo { public IdInfo brand; }
    public class GetExtensionInfoResponse { public long? id; public string extensionNumber, name; public ContactResource contact; public RegionalSettings regionalSettings; }
    public class GetExtensionListInfoResponse : GetExtensionInfoResponse { }
    public class ContactResource { public string email, department, businessPhone; }
    public class RegionalSettings { public CountryInfo homeCountry; }
    public class CountryInfo { public string callingCode; }
    public class DeviceResource { public string id, name, status; public PhoneLine[] phoneLines; }
    public class PhoneLine { public PhoneInfo phoneInfo; }
    public class PhoneInfo { public string phoneNumber; }
    public class CreateSipRegistrationRequest { public DeviceInfoRequest device; public SIPInfoRequest[] sipInfo; }
    public class DeviceInfoRequest { public string id, computerName; }
    public class SIPInfoRequest { public string transport; }
    public class CreateSipRegistrationResponse { public IdInfo device; public SipInfoResponse[] sipInfo; }
    public class SipInfoResponse { public string username, password, authorizationId, domain, outboundProxy; }
    public class ReadUserCallLogParameters { public string dateFrom; }
    public class ListExtensionsParameters { public long? page, perPage; }
    public class ListExtensionActiveCallsParameters { public string view; }
    /// <summary>A call-log record, an active call or one of its legs.</summary>
    public class CallLogRecord { public string id, telephonySessionId, direction, startTime; public long? duration; public string result, internalType; public CallerInfo from, to; public CallLogRecord[] legs; }
    public class CallerInfo { public string phoneNumber, extensionNumber, name; public IdInfo device; }
    public class ActiveCallInfo { public string direction, from, fromName, to, toName; }
    public class DetailedExtensionPresenceWithSIPEvent { public string @event; public DetailedExtensionPresenceWithSIPEventBody body; }
    public class DetailedExtensionPresenceWithSIPEventBody { public string extensionId, telephonyStatus, userStatus, presenceStatus, meetingStatus, dndStatus; public ActiveCallInfo[] activeCalls; }
    public class ExtensionTelephonySessionsEvent { public string @event; public TelephonySessionsEventBody body; }
    public class TelephonySessionsEventBody { public string telephonySessionId; public CallParty[] parties; }
    public class CallParty { public string id, extensionId, direction; public PartyStatus status; public CallerInfo from, to; }
    public class PartyStatus { public string code; }
    public class MakeRingOutRequest { public MakeRingOutCallerInfoRequestFrom from; public MakeRingOutCallerInfoRequestTo to; }
    public class MakeRingOutCallerInfoRequestFrom { public string phoneNumber; }
    public class MakeRingOutCallerInfoRequestTo { public string phoneNumber; }
    public class MakeCallOutRequest { public MakeCallOutCallerInfoRequestFrom from; public MakeCallOutCallerInfoRequestTo to; }
    public class MakeCallOutCallerInfoRequestFrom { public string deviceId; }
    public class MakeCallOutCallerInfoRequestTo { public string extensionNumber, phoneNumber; }
    public class CallSessionInfo { public IdInfo session; }
    public class AnswerTarget { public string deviceId; }
    public class HoldCallPartyRequest { public string proto; }
    public class TransferTarget { public string phoneNumber, extensionNumber; }
    public class BridgeTargetRequest { public string telephonySessionId, partyId; }
    public class AddPartyRequest { public string sessionId, partyId; }
}

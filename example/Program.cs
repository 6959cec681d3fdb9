// The example plays the client that loads the module: sign-in screen, profiles, device, and a command line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Device.RingCentral;
using Newtonsoft.Json.Linq;
using UC.Common;
using UC.Common.Contacts;
using UC.Common.Device;
using UC.Common.Device.Features;
using UC.Common.Exceptions;
using UC.Common.Misc;
using UC.Common.OAuth;
using Brand = UC.Common.Branding.Branding;

// Signs in with a password grant against the server named on the command line and saves the token
// for the module. It then asks the RingCentral provider for credentials, the user profile and the
// device profiles, and prints them. The first RingCentral device profile supplies the endpoints
// and host for the device's Load and for the endpoint lookups, so a server with no such profile
// ends the program with an exception at First. After waiting up to 30 seconds for the device, each
// input line becomes one command on the telephony, peer or call-history feature. The device is
// unloaded on quit or at end of input.
if (args.Length < 3)
{
    Console.WriteLine("usage: example SERVERURL USER PASSWORD");
    // Exit codes: 2 for too few arguments, 1 for a refused sign-in, 0 after quit or end of input.
    return 2;
}

Brand.Current.SetString("ProfileServerString", args[0]);
// The same id and secret are written by hand into the Basic header of the sign-in request below,
// so the two places must be changed together.
Brand.Current.SetString("OAuthClientIdString", "example");
Brand.Current.SetString("OAuthClientSecretString", "example-secret");
UcEnvironment.NoUi = true;

// The client's sign-in screen: a password grant, the token stored where the module's OAuth flow reads it.
using (var http = new HttpClient())
{
    var request = new HttpRequestMessage(HttpMethod.Post, args[0].TrimEnd('/') + "/restapi/oauth/token")
    {
        Content = new FormUrlEncodedContent(new Dictionary<string, string>
            { ["grant_type"] = "password", ["username"] = args[1], ["password"] = args[2] })
    };
    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("example:example-secret")));
    var response = await http.SendAsync(request);
    // The body is parsed before the status is checked so that a refusal can print the server's
    // JSON; a body that is not JSON throws here instead.
    var json = JObject.Parse(await response.Content.ReadAsStringAsync());
    if (!response.IsSuccessStatusCode)
    {
        Console.WriteLine("sign-in failed: " + json);
        return 1;
    }
    OAuthFlow.SaveAcessTokenToPreferences(new AccessToken(json.Value<string>("access_token"), json.Value<string>("refresh_token"),
        TimeSpan.FromSeconds(json.Value<long>("expires_in"))), RingCentralProvider.Tag);
}

var provider = new RingCentralProvider();
// Only the server is passed in; everything else printed below comes back from the provider.
var creds = await provider.ProvideCredentials(new LoginCredentials { Server = args[0] }, provider.Id, false);
Console.WriteLine($"credentials: username {creds.Username}, server {creds.Server}, token {creds.AccessToken.Value} ({creds.AccessToken.ExpiresInSeconds} s)");
var user = await provider.GetUserProfile(creds);
Console.WriteLine($"user profile: id {user.UserId}, name {user.Name}, email {user.Email}, department {user.Department}, internal {user.InternalTel}, external {user.ExternalTel}");
var profiles = await provider.GetDeviceProfiles(creds);
foreach (var p in profiles)
{
    // The credential fields are printed only for profiles that carry a username.
    Console.WriteLine($"device profile {p.Id}: {p.DeviceType} {p.DeviceClass}, server {p.Server}, platform version {p.PlatformVersion}" +
                      (p.Username == null ? "" : $", username {p.Username}, password {p.Password}, domain {p.Domain}, extension {p.Extension}"));
    // A profile without endpoints lists none instead of failing.
    foreach (var e in p.DialingEndpoints ?? Array.Empty<DialingEndpointInfo>())
        Console.WriteLine($"  endpoint {e.Id} (line {e.LineId}): {e.Name}, {e.DeviceClass}, ordinal {e.Ordinal}{(e.IsDefault ? ", default" : "")}");
}

var profile = profiles.First(p => p.DeviceType == DeviceType.RingCentral);
var device = new RingCentralDevice();
await device.Load(new DeviceLoadInfo
{
    DialingEndpoints = profile.DialingEndpoints, Host = profile.Server, ExternalTel = user.ExternalTel, PlatformVersion = profile.PlatformVersion
});
// Polls every 100 ms at most 300 times, about 30 s, and goes on even if the device never becomes
// ready, in which case later commands may fail.
for (var i = 0; i < 300 && !device.IsReady; i++) await Task.Delay(100);
Console.WriteLine(device.IsReady
    ? $"device ready: internal {device.OwnerContactInt}, external {device.OwnerContactExt}"
    : "device not ready after 30 s");

var telephony = (TelephonyFeature<RingCentralDevice>) device.GetFeature(FeatureType.Telephony);
var peers = (PeerFeature<RingCentralDevice>) device.GetFeature(FeatureType.PeerAvailability);
var history = (CallHistoryFeature<RingCentralDevice>) device.GetFeature(FeatureType.CallHistory);
var monitored = new List<Peer>();
// Empty until the peers command runs, so PeerOf used before it builds a bare Peer that holds only
// the id.
var known = new Peer[0];

// Endpoint and CallOf throw ArgumentException for an unknown id; the loop's catch prints it and
// moves on to the next line.
DialingEndpoint Endpoint(string id) => profile.DialingEndpoints.FirstOrDefault(e => e.Id == id) ?? throw new ArgumentException("no endpoint " + id);
Call CallOf(string id) => device.CallHub.GetCallById(id) ?? throw new ArgumentException("no call " + id);
Peer PeerOf(string id) => known.FirstOrDefault(p => p.Id == id) ?? new Peer(peers, id, null, null, null);
PreparedNumber Number(string dial) => new PreparedNumber { DialString = dial };
string Show(Call c) => $"call {c.HostId}: {c.CallState} {c.Direction}, caller {c.CallerContact?.ToString() ?? "-"}, called {c.CalledContact?.ToString() ?? "-"}, " +
                       $"endpoints [{string.Join(",", c.AorsOrDefault ?? Array.Empty<string>())}], actions {c.Actions}";

string line;
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces are dropped, so "call  e1  100" gives three words; a command with too few
    // words throws IndexOutOfRangeException, which is printed as an error.
    var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    try
    {
        switch (w[0])
        {
            case "calls":
                foreach (var c in device.CallHub.Calls) Console.WriteLine(Show(c));
                Console.WriteLine($"{device.CallHub.Calls.Length} calls");
                break;
            case "call":
                // Syntax: call ENDPOINT NUMBER, with the endpoint id taken from the chosen device
                // profile.
                var made = await telephony.MakeCallAsync(Number(w[2]), Endpoint(w[1]));
                Console.WriteLine(made == null ? "placed; the module keeps no call for it" : Show(made));
                break;
            case "answer":
                // Syntax: answer CALL ENDPOINT; complete and conference below take two call ids in
                // the same first-then-second order.
                await telephony.Answer(CallOf(w[1]), Endpoint(w[2]));
                break;
            case "hangup":
                await telephony.Hangup(CallOf(w[1]));
                break;
            case "hold":
                await telephony.Hold(CallOf(w[1]));
                break;
            case "unhold":
                await telephony.Unhold(CallOf(w[1]));
                break;
            case "transfer":
                await telephony.TransferBlind(CallOf(w[1]), Number(w[2]), null);
                break;
            case "complete":
                await telephony.TransferComplete(CallOf(w[1]), CallOf(w[2]));
                break;
            case "conference":
                await telephony.Conference(CallOf(w[1]), CallOf(w[2]));
                break;
            case "peers":
                // Replaces the peer list that PeerOf searches.
                known = await peers.FetchPeers();
                foreach (var p in known) Console.WriteLine($"peer {p.Id}: {p.Contact}, {p.Email}, {p.Contact.Info.InternalInfo?.Department}");
                Console.WriteLine($"{known.Length} peers");
                break;
            case "me":
            case "profile":
                // "me" takes no argument; "profile" needs a peer id, and an unknown id goes
                // through PeerOf's bare Peer.
                var pp = w[0] == "me" ? await peers.FetchMyProfile() : await peers.FetchPeerProfile(PeerOf(w[1]));
                Console.WriteLine($"profile: {pp.Fullname}, photo {(pp.Photo == null ? "none" : pp.Photo.Bytes.Length + " bytes")}");
                break;
            case "monitor":
                var peer = PeerOf(w[1]);
                var result = await peers.MonitorPeer(peer);
                // Only Valid peers are kept for presence; monitoring the same peer twice adds it
                // twice, so it is printed twice.
                if (result == MonitorResult.Valid) monitored.Add(peer);
                Console.WriteLine($"monitor {peer.Id}: {result}");
                break;
            case "presence":
                // Each monitored peer's Info is cast to Bundle, which throws InvalidCastException
                // for any other type; keys are sorted so the output order is stable, and null
                // values print as "-".
                foreach (var p in monitored)
                    Console.WriteLine($"presence {p.Id}: " + string.Join(", ", ((Bundle) p.Info).Values.OrderBy(v => v.Key).Select(v => $"{v.Key}={v.Value ?? "-"}")));
                break;
            case "history":
                foreach (var h in await history.FetchCallHistory())
                    Console.WriteLine($"history {h.Id}: {h.Direction} {h.StartTimeUtc:u}, {h.Duration}, {h.CallerContact} -> {h.CalledContact}, answered {h.IsAnswered}");
                break;
            case "quit":
                await device.Unload(false);
                Console.WriteLine($"unloaded; ready {device.IsReady}");
                // Returning here skips the "ok" line and the unload at the end.
                return 0;
            default:
                Console.WriteLine("unknown command " + w[0]);
                break;
        }
        // Printed after every command that did not throw, unknown commands included, since the
        // default case only breaks.
        Console.WriteLine("ok " + w[0]);
    }
    catch (MakeCallThroughUiException e)
    {
        // This catch must stay before the general one; C# rejects a more specific catch placed
        // after catch (Exception).
        Console.WriteLine("call through the UI: " + e.Uri);
    }
    catch (Exception e)
    {
        Console.WriteLine($"error: {e.GetType().Name}: {e.Message}");
    }
}
// End of input (ReadLine returning null) unloads the device the same way quit does.
await device.Unload(false);
return 0;

/*
 * Builds RingCentral login credentials, a user profile and dialing device profiles from an OAuth
 * access token. ProvideCredentials gets the token from preferences and calls
 * GetExtensionAndDeviceInfo. That method fetches account, extension and device data, optionally
 * provisions a SIP registration, and caches the result per token value. GetUserProfile and
 * GetDeviceProfiles then reuse that cached data. The static constructor gives every RestClient a
 * shared HttpClient that logs traffic and answers revoke URLs locally, and branding flags decide
 * whether SIP is created and which endpoints are offered.
 */
using RingCentral;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UC.Common;
using UC.Common.Branding;
using UC.Common.Core;
using UC.Common.Device;
using UC.Common.Extensions;
using UC.Common.Logging;
using UC.Common.Misc;
using UC.Common.Networking;
using UC.Common.OAuth;
using UC.Common.Preferences;

namespace Device.RingCentral
{
    public class RingCentralProvider : ICredentialsProvider, IProfileProvider
    {
        public string Id => "RingCentralProvider";
        public const string Tag = "RingCentral";

        /// <summary>
        /// These branding flags are re-read on every access, because each is an expression-bodied
        /// property rather than a stored field.
        /// </summary>
        private static bool CanCreateSip => Branding.Current.GetString("RingCentralSoftphoneCanCreateBoolean").ToSafe(true);
        private static bool AddRingOutDevice => Branding.Current.GetString("RingCentralAddRingOutDeviceBoolean").ToSafe(true);
        private static bool AddRingCentralDevice => Branding.Current.GetString("RingCentralAddRingCentralDeviceBoolean").ToSafe(true);

        public Task<LoginCredentials> ProvideCredentials(LoginCredentials creds, string providerId, bool auto)
        {
            // The caller's credentials are cloned so they are not mutated. The username becomes
            // the extension's contact email. The lookup also fills the session cache under this
            // token's value for the later profile calls.
            return OAuthFlow.ExecuteWithOAuthTokenFromPreferences(async token =>
            {
                var newCreds = (LoginCredentials) creds.Clone();
                newCreds.AccessToken = token;

                var o = await GetExtensionAndDeviceInfo(token);
                newCreds.Username = o.ExtensionInfo.contact.email;
                return newCreds;
            }, OAuthParams.FromBranding(), Tag, true, null, true);
        }

        public class ExtensionAndDevices
        {
            public GetAccountInfoResponse AccountInfo;
            public GetExtensionInfoResponse ExtensionInfo;
            public DeviceResource[] Devices;
            public CreateSipRegistrationResponse Sip;
            public string BrandId;
        }

        /// <summary>
        /// _lock is keyed by token value, so concurrent callers holding the same token wait for one
        /// another instead of each provisioning SIP. _sessions holds their results, and nothing in
        /// this class removes entries.
        /// </summary>
        private readonly AsyncDuplicateLock _lock = new AsyncDuplicateLock();
        private readonly ConcurrentDictionary<string,ExtensionAndDevices> _sessions = new ConcurrentDictionary<string, ExtensionAndDevices>();

        private async Task<ExtensionAndDevices> GetExtensionAndDeviceInfo(AccessToken accessToken)
        {
            var key = accessToken.Value;
            using (await _lock.LockAsync(key))
            {
                // The cache is checked inside the lock, so a caller that waited finds the result
                // stored by the first caller.
                if (_sessions.TryGetValue(key, out var cached))
                {
                    return cached;
                }

                var cl = CreateClient();
                // The client is given the existing token directly instead of running its own
                // authorization.
                cl.token = new TokenInfo
                {
                    access_token = accessToken.Value,
                    refresh_token = accessToken.RefreshToken
                };

                var account = await cl.Restapi().Account().Get();
                var ext = await cl.Restapi().Account().Extension().Get();
                var devs = await cl.Restapi().Account().Extension().Device().Get();
                // The brand id is later reported as the RingCentral profile's PlatformVersion.
                var brandId = account.serviceInfo.brand.id;

                // This is expensive so we want to reuse the same ID to avoid multiple provisioned (SIP-backed) devices
                var id = Preferences.Default.GetStringOrDefault("RingCentralLastSipIdString");
                CreateSipRegistrationResponse sip = null;
                // The device id from the last provisioning is sent back, so repeated logins reuse
                // one provisioned device. When CanCreateSip is false, Sip stays null and no SIP
                // profile is produced.
                if (CanCreateSip)
                {
                    sip = await cl.Restapi().ClientInfo().SipProvision().Post(new CreateSipRegistrationRequest
                    {
                        device = new DeviceInfoRequest
                        {
                            id = id,
                            computerName = Environment.MachineName
                        },
                        sipInfo = new[]
                        {
                            new SIPInfoRequest {transport = "UDP"}
                        }
                    });
                    // The returned id is stored even when it was freshly assigned, so the next
                    // provisioning request carries it.
                    Preferences.Default.SetString("RingCentralLastSipIdString", sip.device.id);
                }

                var result = new ExtensionAndDevices
                {
                    AccountInfo = account,
                    ExtensionInfo = ext,
                    Devices = devs.records,
                    Sip = sip,
                    BrandId = brandId,
                };
                _sessions[key] = result;
                return result;
            }
        }

        public static string Server => Branding.Current.GetString("ProfileServerString");

        public static RestClient CreateClient()
        {
            var o = OAuthParams.FromBranding();
            return new RestClient(o.ClientId, o.ClientSecret, Server, "Unknown", "0.0.1");
        }

        public async Task<UserProfile> GetUserProfile(LoginCredentials credentials)
        {
            var o = await GetExtensionAndDeviceInfo(credentials.AccessToken);
            var extension = o.ExtensionInfo;
            var d = o.Devices;
            var homeCountry = extension.regionalSettings?.homeCountry;

            // The external number falls back in three steps: the first device's first phone line,
            // then the business phone, then "+" plus the home country calling code. For example,
            // calling code 44 gives "+44", and a missing home country gives just "+".
            var phone = d.Length > 0 ? d[0]?.phoneLines.FirstOrDefault()?.phoneInfo?.phoneNumber : null;
            phone = phone ?? extension.contact?.businessPhone ?? $"+{homeCountry?.callingCode}";

            return new UserProfile
            {
                UserId = extension.contact?.email,
                Department = extension.contact?.department,
                InternalTel = extension.extensionNumber,
                ExternalTel = phone,
                Email = extension.contact?.email,
                Name = extension.name
            };
        }

        public async Task<DeviceProfile[]> GetDeviceProfiles(LoginCredentials credentials)
        {
            var o = await GetExtensionAndDeviceInfo(credentials.AccessToken);
            var extension = o.ExtensionInfo;
            var d = o.Devices;
            var sip = o.Sip;

            const string idRingOut = "RingOut";
            const string idRemoteSoftphone = "Remote";

            var ordinal = 0;
            var list = new List<DeviceProfile>();

            // Only named devices whose status is "Online" (case-insensitive) are kept. The default
            // flag reads ordinal before Ordinal = ordinal++ increments it, so only the first kept
            // device is default. Ordinals run 0, 1, 2 in enumeration order, and ToDictionary
            // throws if two devices share an id.
            var endpoints = d
                .Where(w => !w.name.IsNullOrEmpty() && string.Equals(w.status, "Online", StringComparison.InvariantCultureIgnoreCase))
                .ToDictionary(x => x.id, x => new DialingEndpointInfo(x.id, x.id, x.name, DeviceClass.HardPhone, ordinal == 0) {Ordinal = ordinal++});
            // The following endpoints continue numbering from the shared ordinal counter, so they
            // sort after the hardware phones.
            if (AddRingCentralDevice) endpoints.Add(Tag, new DialingEndpointInfo(Tag, Tag, "RingCentral desktop", DeviceClass.SoftPhone) {Ordinal = ordinal++});
            if (extension.contact?.businessPhone != null && AddRingOutDevice) endpoints.Add(idRingOut, new DialingEndpointInfo($"RingOut:{extension.contact?.businessPhone}", extension.contact?.businessPhone, $"Ring Out using {extension.contact?.businessPhone}", DeviceClass.RingOut) {Ordinal = ordinal++});
            // The remote endpoint is always added. It dials the account main number, then "*",
            // then the extension number.
            endpoints.Add(idRemoteSoftphone, new DialingEndpointInfo($"Remote:{o.AccountInfo.mainNumber}*{extension.extensionNumber}", $"{o.AccountInfo.mainNumber}*{extension.extensionNumber}", "Remote control mode", DeviceClass.RingOut) { Ordinal = ordinal++ });

            // One RingCentral profile carries every dialing endpoint built above.
            list.Add(new DeviceProfile(Tag)
            {
                AccessToken = credentials.AccessToken,
                DeviceType = DeviceType.RingCentral,
                DeviceClass = DeviceClass.HardPhone,
                Server = credentials.Server,
                DialingEndpoints = endpoints?.Values.ToArray(),
                PlatformVersion = o.BrandId
            });

            // This block is skipped when no SIP registration was created.
            if (sip?.sipInfo[0] != null)
            {
                // The outbound proxy is split on ':'. For "host:5090" the port is 5090, and with
                // no colon it is 5060. A port set in branding overrides either value. Any other
                // number of parts also falls back to 5060.
                var arr = sip.sipInfo[0].outboundProxy.Split(':');
                var port = arr.Length == 2 ? Convert.ToInt32(arr[1]) : 5060;
                port = Branding.Sip.Port.Value ?? port;

                list.Add(new DeviceProfile($"sip:{sip.sipInfo[0].authorizationId}")
                {
                    Username = sip.sipInfo[0].authorizationId,
                    Password = sip.sipInfo[0].password,
                    Server = $"{arr[0]}:{port}",
                    Domain = sip.sipInfo[0].domain,
                    Extension = sip.sipInfo[0].username,
                    DeviceType = DeviceType.Sip,
                    DeviceClass = DeviceClass.IpPhone
                }.WithAudioInfo().WithNetworkInfo());
            }

            return list.ToArray();
        }

        /// <summary>
        /// Changing the password is not available through this provider, so the call always throws.
        /// </summary>
        public Task ChangePassword(LoginCredentials creds, string oldPassword, string newPassword)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// This handler intercepts requests before they reach the network.
        /// </summary>
        private class DisableRevokeMessageHandler : DelegatingHandler
        {
            public DisableRevokeMessageHandler(HttpMessageHandler inner) : base(inner)
            {
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Any URI containing "revoke" in any letter case gets a synthetic 200 response and
                // is never sent, so the token is not revoked on the server.
                if (request.RequestUri.ToString().Contains("revoke", StringComparison.OrdinalIgnoreCase))
                {
                    var r = request.CreateResponse(HttpStatusCode.OK);
                    r.Content = new StringContent("Revoke is disabled");
                    return r;
                }

                return await base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// This runs once before the class is first used and sets the static HttpClient shared by
        /// all RestClient instances. The revoke filter wraps the logging handler, so intercepted
        /// revoke requests are never logged.
        /// </summary>
        static RingCentralProvider()
        {
            RestClient.httpClient = HttpClientFactory.Default.CreateHttpClient(handler =>
                new DisableRevokeMessageHandler(new HttpClientLoggingHandler2(handler,
                    rq => DataLogger.Log(DeviceType.RingCentral.ToString(), DataDirection.RequestOutbound, rq),
                    rp => DataLogger.Log(DeviceType.RingCentral.ToString(), DataDirection.ResponseInbound, rp))));
        }
    }
}

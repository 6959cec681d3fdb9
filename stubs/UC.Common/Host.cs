// Stand-in for the UC client's settings, sign-in and networking (UC.Common.Branding, .Preferences, .OAuth, .Networking).
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Brand = UC.Common.Branding.Branding;
using Prefs = UC.Common.Preferences.Preferences;

namespace UC.Common.Branding
{
    /// <summary>The host's brand settings, filled by the host; a missing key gives null.</summary>
    public class Branding
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public static Branding Current { get; } = new Branding();
        public static SipBranding Sip { get; } = new SipBranding();

        public string GetString(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public void SetString(string key, string value) => _values[key] = value;
    }

    public class SipBranding
    {
        public BrandingValue<int?> Port =>
            new BrandingValue<int?>(int.TryParse(Branding.Current.GetString("SipPortInt"), out var p) ? p : (int?) null);
    }

    public class BrandingValue<T>
    {
        public BrandingValue(T value) { Value = value; }

        public T Value { get; }
    }
}

namespace UC.Common.Preferences
{
    /// <summary>The host's stored preferences, in memory.</summary>
    public class Preferences
    {
        private readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();

        public static Preferences Default { get; } = new Preferences();

        public string GetStringOrDefault(string key) => _values.TryGetValue(key, out var v) ? v : null;
        public void SetString(string key, string value) => _values[key] = value;
    }
}

namespace UC.Common.OAuth
{
    public class AccessToken
    {
        private readonly DateTime _expiresAtUtc;

        public AccessToken(string value, string refreshToken, TimeSpan expiresIn)
        {
            Value = value;
            RefreshToken = refreshToken;
            _expiresAtUtc = DateTime.UtcNow + expiresIn;
        }

        public string Value { get; }
        public string RefreshToken { get; }
        public long ExpiresInSeconds => (long) (_expiresAtUtc - DateTime.UtcNow).TotalSeconds;
    }

    public class OAuthParams
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }

        public static OAuthParams FromBranding() => new OAuthParams
        {
            ClientId = Brand.Current.GetString("OAuthClientIdString"),
            ClientSecret = Brand.Current.GetString("OAuthClientSecretString")
        };
    }

    /// <summary>Ends the OAuth flow at once; the flow throws the inner exception.</summary>
    public class CancelOAuthFlowException : Exception
    {
        public CancelOAuthFlowException(Exception inner) : base(inner.Message, inner)
        {
        }
    }

    /// <summary>Stand-in of the host's sign-in: runs with the token that its sign-in screen stored under the tag.</summary>
    public static class OAuthFlow
    {
        private static readonly ConcurrentDictionary<string, AccessToken> Tokens = new ConcurrentDictionary<string, AccessToken>();

        public static async Task<T> ExecuteWithOAuthTokenFromPreferences<T>(Func<AccessToken, Task<T>> action,
            OAuthParams oAuthParams, string tag, bool interactive = false, object owner = null, bool silent = false)
        {
            var value = Prefs.Default.GetStringOrDefault(tag + "AccessTokenString");
            if (value == null || !Tokens.TryGetValue(value, out var token))
                throw new InvalidOperationException($"No {tag} token is stored: sign in first");
            try
            {
                return await action(token);
            }
            catch (CancelOAuthFlowException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static void SaveAcessTokenToPreferences(AccessToken token, string tag)
        {
            Tokens[token.Value] = token;
            Prefs.Default.SetString(tag + "AccessTokenString", token.Value);
        }
    }
}

namespace UC.Common.Networking
{
    public class HttpClientFactory
    {
        public static HttpClientFactory Default { get; } = new HttpClientFactory();

        public HttpClient CreateHttpClient(Func<HttpMessageHandler, HttpMessageHandler> wrap) =>
            new HttpClient(wrap(new SocketsHttpHandler()));
    }

    /// <summary>Hands each request and response, as text, to its logger.</summary>
    public class HttpClientLoggingHandler2 : DelegatingHandler
    {
        private readonly Action<string> _onRequest;
        private readonly Action<string> _onResponse;

        public HttpClientLoggingHandler2(HttpMessageHandler inner, Action<string> onRequest, Action<string> onResponse) : base(inner)
        {
            _onRequest = onRequest;
            _onResponse = onResponse;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            _onRequest($"{request.Method} {request.RequestUri} {await ReadText(request.Content)}");
            var response = await base.SendAsync(request, cancellationToken);
            _onResponse($"{(int) response.StatusCode} {request.RequestUri} {await ReadText(response.Content)}");
            return response;
        }

        private static async Task<string> ReadText(HttpContent content) =>
            content?.Headers.ContentType?.MediaType?.Contains("json") == true ? await content.ReadAsStringAsync() : "";
    }
}

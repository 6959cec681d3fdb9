// Stand-in for the RingCentral platform (the cloud PBX): its REST API and websocket notifications, state in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RingCentralServer
{
    public class Account { public string Id, MainNumber, BrandId, SipDomain, OutboundProxy; public int TokenLifetime; }
    public class Device { public string Id, Name, Status, PhoneNumber; }
    public class Ext
    {
        public long Id;
        public string ExtensionNumber, Name, Email, Department, BusinessPhone, Password, CallingCode, UserStatus, DndStatus, MeetingStatus, Photo;
        public Device[] Devices = Array.Empty<Device>();
    }
    public class Data { public Account Account; public List<Ext> Extensions; }
    public record Caller(string phoneNumber, string extensionNumber, string name);
    public class Token { public Ext Ext; public string Kind; public DateTime Expires; }
    public class Party
    {
        public string Id, Direction, Status, DeviceId, InternalType;
        public Ext Ext;
        public Caller From, To;
        public bool Answered;
        public DateTime Start = DateTime.UtcNow;
    }
    public class Session { public string Id; public List<Party> Parties = new(); }
    public class Sub { public string Id; public string[] Filters; public WebSocket Socket; public SemaphoreSlim Sending; }

    public class Platform
    {
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true };
        private readonly Account AccountInfo;
        private readonly List<Ext> Exts;
        private readonly Dictionary<string, Token> Tokens = new();
        private readonly List<Session> Sessions = new();
        private readonly List<Sub> Subs = new();
        private readonly Dictionary<Ext, List<(DateTime Start, object Record)>> CallLog = new();
        private readonly Dictionary<Ext, string> LastPresence = new();
        private readonly Channel<(DateTime Due, string Path, object Body)> Outbox = Channel.CreateUnbounded<(DateTime, string, object)>();
        private int _next;

        private Platform(Data data, int? tokenLifetime)
        {
            AccountInfo = data.Account;
            AccountInfo.TokenLifetime = tokenLifetime ?? AccountInfo.TokenLifetime;
            Exts = data.Extensions;
        }

        /// <summary>The web app; arguments beside Kestrel's own: --data FILE, --token-lifetime SECONDS.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var file = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
            var lifetime = builder.Configuration["token-lifetime"];
            var p = new Platform(JsonSerializer.Deserialize<Data>(File.ReadAllText(file), Json),
                lifetime == null ? null : int.Parse(lifetime));
            var app = builder.Build();
            app.UseWebSockets();
            p.Map(app);
            _ = Task.Run(p.Deliver);
            return app;
        }

        private string NextId(string prefix) => prefix + Interlocked.Increment(ref _next);

        private void Map(WebApplication app)
        {
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value ?? "";
                if (path.StartsWith("/restapi/v1.0") || path == "/restapi/oauth/wstoken")
                {
                    var header = ctx.Request.Headers.Authorization.ToString();
                    Ext ext;
                    lock (this) ext = Auth(header.StartsWith("Bearer ") ? header[7..] : "", "access");
                    if (ext == null)
                    {
                        ctx.Response.StatusCode = 401;
                        await ctx.Response.WriteAsJsonAsync(new { errorCode = "TokenInvalid", message = "Invalid or expired token" });
                        return;
                    }
                    ctx.Items["ext"] = ext;
                }
                await next();
            });

            app.MapPost("/restapi/oauth/token", async ctx =>
            {
                // Grant never reads the Basic client header, so any client id and secret are
                // accepted here; the real platform rejects unknown client credentials.
                var form = await ctx.Request.ReadFormAsync();
                IResult result;
                lock (this) result = Grant(form["grant_type"], form["username"], form["password"], form["refresh_token"]);
                await result.ExecuteAsync(ctx);
            });
            app.MapPost("/restapi/oauth/revoke", async ctx =>
            {
                var form = await ctx.Request.ReadFormAsync();
                lock (this) Tokens.Remove(form["token"].ToString());
            });
            app.MapPost("/restapi/oauth/wstoken", (HttpContext c) => Locked(() =>
            {
                var token = Issue(Me(c), "ws", AccountInfo.TokenLifetime);
                return Results.Json(new { uri = $"ws://{c.Request.Host}/ws", ws_access_token = token, expires_in = AccountInfo.TokenLifetime });
            }));
            app.Map("/ws", Socket);

            const string acc = "/restapi/v1.0/account/{a}";
            // The {a} segment is never read, so any account id returns this one account; the real
            // platform refuses the ids of other accounts.
            app.MapGet(acc, () => new { id = AccountInfo.Id, mainNumber = AccountInfo.MainNumber, serviceInfo = new { brand = new { id = AccountInfo.BrandId } } });
            app.MapGet(acc + "/extension", (int? page, int? perPage) => Locked(() =>
            {
                // Pages start at 1, e.g. page 2 with perPage 100 skips the first 100 extensions;
                // only records are returned, without the paging and navigation objects the real
                // platform adds to lists.
                int size = perPage ?? 100, from = ((page ?? 1) - 1) * size;
                return Results.Json(new { records = Exts.Skip(from).Take(size).Select(ExtJson) });
            }));
            MapExt(app, "", x => ExtJson(x));
            MapExt(app, "/device", x => new
            {
                records = x.Devices.Select(d => new { id = d.Id, name = d.Name, status = d.Status, phoneLines = new[] { d.PhoneNumber }.Where(n => n != null).Select(n => new { phoneInfo = new { phoneNumber = n } }) })
            });
            // The photo is always sent as image/png, whatever bytes are stored; the real platform
            // answers with the type of the stored image.
            app.MapGet(acc + "/extension/{e}/profile-image", (HttpContext c, string e) => Locked(() =>
                Find(c, e)?.Photo is string photo ? Results.Bytes(Convert.FromBase64String(photo), "image/png") : Results.NotFound()));
            MapExt(app, "/presence", Presence);
            MapExt(app, "/active-calls", x => new
            {
                records = Sessions.Where(s => s.Parties.Any(p => p.Ext == x)).Select(s => new
                {
                    telephonySessionId = s.Id,
                    legs = s.Parties.Where(p => p.Ext == x).Select(p => new
                    {
                        internalType = p.InternalType,
                        from = new { device = p.Direction == "Outbound" && p.DeviceId != null ? new { id = p.DeviceId } : null },
                        to = new { device = p.Direction == "Inbound" && p.DeviceId != null ? new { id = p.DeviceId } : null }
                    })
                })
            });
            app.MapGet(acc + "/extension/{e}/call-log", (HttpContext c, string e, DateTime? dateFrom) => Locked(() =>
                Find(c, e) is Ext x
                    ? Results.Json(new { records = CallLog.GetValueOrDefault(x, new()).Where(r => r.Start >= (dateFrom?.ToUniversalTime() ?? DateTime.MinValue)).Select(r => r.Record) })
                    : Results.NotFound()));

            app.MapPost("/restapi/v1.0/client-info/sip-provision", (HttpContext c, JsonElement body) => Locked(() =>
            {
                var x = Me(c);
                // The SIP password is built from the device id, a fixed pattern, whereas the real
                // platform issues its own generated SIP credentials.
                var id = Str(body, "device", "id") ?? NextId("sipdev-");
                return Results.Json(new
                {
                    device = new { id },
                    sipInfo = new[]
                    {
                        new { username = (x.BusinessPhone ?? x.ExtensionNumber)?.TrimStart('+'), password = "sip-" + id, authorizationId = x.Id.ToString(), domain = AccountInfo.SipDomain, outboundProxy = AccountInfo.OutboundProxy }
                    }
                });
            }));
            app.MapPost(acc + "/telephony/call-out", (HttpContext c, JsonElement body) => Locked(() =>
            {
                var device = Str(body, "from", "deviceId");
                if (Me(c).Devices.All(d => d.Id != device)) return Results.BadRequest(new { message = "Unknown device " + device });
                var s = Start(Me(c), device, null, Str(body, "to", "extensionNumber"), Str(body, "to", "phoneNumber"));
                return Results.Json(new { session = new { id = s.Id } });
            }));
            app.MapPost(acc + "/extension/{e}/ring-out", (HttpContext c, JsonElement body) => Locked(() =>
            {
                // "main*ext" rings that extension; any other number is the signed-in extension's own phone.
                var from = Str(body, "from", "phoneNumber") ?? "";
                var caller = from.Contains('*') ? Exts.FirstOrDefault(x => x.ExtensionNumber == from[(from.IndexOf('*') + 1)..]) : Me(c);
                if (caller == null) return Results.BadRequest(new { message = "Unknown extension " + from });
                var to = Str(body, "to", "phoneNumber");
                var s = Start(caller, null, "RingOut", to, to);
                // Only the id is returned; the real RingOut response also carries a status object.
                return Results.Json(new { id = s.Id });
            }));
            app.MapDelete(acc + "/telephony/sessions/{s}", (string s) => Locked(() =>
            {
                if (Sessions.FirstOrDefault(x => x.Id == s) is not Session session) return Results.NotFound();
                foreach (var p in session.Parties.ToList()) Disconnect(session, p, true);
                Sessions.Remove(session);
                return Results.NoContent();
            }));
            app.MapPost(acc + "/telephony/sessions/{s}/parties/{p}/{action}", (string s, string p, string action, JsonElement body) =>
                Locked(() => PartyAction(s, p, action, body)));
        }

        private void MapExt(WebApplication app, string path, Func<Ext, object> answer) =>
            app.MapGet("/restapi/v1.0/account/{a}/extension/{e}" + path, (HttpContext c, string e) =>
                Locked(() => Find(c, e) is Ext x ? Results.Json(answer(x)) : Results.NotFound(new { message = "Extension not found" })));

        private IResult Locked(Func<IResult> f)
        {
            lock (this) return f();
        }

        private static string Str(JsonElement e, params string[] path)
        {
            foreach (var name in path)
                if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out e)) return null;
            return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }

        private static Ext Me(HttpContext c) => (Ext) c.Items["ext"];

        private Ext Find(HttpContext c, string id) => id == "~" ? Me(c) : Exts.FirstOrDefault(x => x.Id.ToString() == id);

        /// <summary>The extension reached by its extension number, or by a phone number: its business phone or a device's line.</summary>
        private Ext Reach(string ext, string phone) => Exts.FirstOrDefault(x =>
            ext != null && x.ExtensionNumber == ext || phone != null && (x.BusinessPhone == phone || x.Devices.Any(d => d.PhoneNumber == phone)));

        private static Caller CallerOf(Ext x, string device) =>
            new(x.Devices.FirstOrDefault(d => d.Id == device)?.PhoneNumber ?? x.BusinessPhone, x.ExtensionNumber, x.Name);

        private static object ExtJson(Ext x) => new
        {
            id = x.Id, extensionNumber = x.ExtensionNumber, name = x.Name,
            contact = new { email = x.Email, department = x.Department, businessPhone = x.BusinessPhone },
            regionalSettings = new { homeCountry = new { callingCode = x.CallingCode } }
        };

        private Ext Auth(string token, string kind) =>
            Tokens.TryGetValue(token, out var t) && t.Kind == kind && t.Expires > DateTime.UtcNow ? t.Ext : null;

        private string Issue(Ext x, string kind, int seconds)
        {
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = new Token { Ext = x, Kind = kind, Expires = DateTime.UtcNow.AddSeconds(seconds) };
            return token;
        }

        private IResult Grant(string grant, string username, string password, string refreshToken)
        {
            Ext x = null;
            if (grant == "password")
                x = Exts.FirstOrDefault(e => e.Password != null && e.Password == password && (e.Email == username || e.ExtensionNumber == username));
            else if (grant == "refresh_token" && (x = Auth(refreshToken ?? "", "refresh")) != null)
                Tokens.Remove(refreshToken); // a refresh token is spent once used
            if (x == null) return Results.BadRequest(new { error = "invalid_grant", error_description = "Invalid credentials" });
            // Only three fields are returned; the real token response also has token_type, scope,
            // owner_id and refresh_token_expires_in.
            return Results.Json(new
            {
                access_token = Issue(x, "access", AccountInfo.TokenLifetime), expires_in = AccountInfo.TokenLifetime, refresh_token = Issue(x, "refresh", 7 * 24 * 3600)
            });
        }

        /// <summary>A new session: the caller's party at Proceeding, and an extension reached by the number at Setup.</summary>
        private Session Start(Ext caller, string device, string internalType, string ext, string phone)
        {
            var callee = Reach(ext, phone);
            var to = callee != null ? CallerOf(callee, null) : new Caller(phone ?? ext, null, null);
            var from = CallerOf(caller, device);
            var s = new Session { Id = NextId("s-") };
            Sessions.Add(s);
            Add(s, new Party { Ext = caller, Direction = "Outbound", Status = "Proceeding", DeviceId = device, InternalType = internalType, From = from, To = to });
            if (callee != null) Add(s, new Party { Ext = callee, Direction = "Inbound", Status = "Setup", From = from, To = to });
            return s;
        }

        private void Add(Session s, Party p)
        {
            p.Id ??= NextId("p-");
            s.Parties.Add(p);
            Notify(s, p);
        }

        private void Set(Session s, Party p, string status)
        {
            p.Status = status;
            p.Answered |= status == "Answered";
            Notify(s, p);
        }

        private void Disconnect(Session s, Party p, bool log)
        {
            s.Parties.Remove(p);
            Set(s, p, "Disconnected");
            if (!log || p.Ext == null) return;
            if (!CallLog.TryGetValue(p.Ext, out var list)) CallLog[p.Ext] = list = new();
            list.Add((p.Start, new
            {
                id = NextId("log-"), sessionId = s.Id, direction = p.Direction, startTime = p.Start.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                duration = (long) (DateTime.UtcNow - p.Start).TotalSeconds,
                result = p.Direction == "Inbound" && !p.Answered ? "Missed" : "Accepted", from = p.From, to = p.To
            }));
        }

        private IResult PartyAction(string sessionId, string partyId, string action, JsonElement body)
        {
            var s = Sessions.FirstOrDefault(x => x.Id == sessionId);
            var p = s?.Parties.FirstOrDefault(x => x.Id == partyId);
            if (p == null) return Results.NotFound(new { message = "Party not found" });
            switch (action)
            {
                case "answer":
                    p.DeviceId = Str(body, "deviceId") ?? p.DeviceId;
                    Set(s, p, "Answered");
                    foreach (var caller in s.Parties.Where(x => x.Direction == "Outbound" && !x.Answered).ToList()) Set(s, caller, "Answered");
                    break;
                case "hold":
                    Set(s, p, "Hold");
                    break;
                case "unhold":
                    Set(s, p, "Answered");
                    break;
                case "transfer":
                    var other = s.Parties.FirstOrDefault(x => x != p);
                    Disconnect(s, p, true);
                    if (Reach(Str(body, "extensionNumber"), Str(body, "phoneNumber")) is Ext target && other != null)
                        Add(s, new Party { Ext = target, Direction = "Inbound", Status = "Setup", From = other.Direction == "Outbound" ? other.From : other.To, To = CallerOf(target, null) });
                    break;
                case "bridge":
                case "bring-in":
                    var bridge = action == "bridge";
                    var s2 = Sessions.FirstOrDefault(x => x.Id == Str(body, bridge ? "telephonySessionId" : "sessionId"));
                    var p2 = s2?.Parties.FirstOrDefault(x => x.Id == Str(body, "partyId"));
                    if (p2 == null) return Results.NotFound(new { message = "Target party not found" });
                    if (bridge)
                    {
                        Disconnect(s, p, true);
                        Disconnect(s2, p2, true);
                    }
                    foreach (var moved in s2.Parties.ToList())
                    {
                        Disconnect(s2, moved, false);
                        s.Parties.Add(moved);
                    }
                    Sessions.Remove(s2);
                    foreach (var joined in s.Parties) Set(s, joined, "Answered");
                    break;
                default:
                    return Results.NotFound(new { message = "Unknown action " + action });
            }
            return Results.Json(PartyJson(p));
        }

        private static object PartyJson(Party p) => new
        {
            id = p.Id, extensionId = p.Ext?.Id.ToString(), direction = p.Direction, status = new { code = p.Status }, from = p.From, to = p.To
        };

        private object Presence(Ext x)
        {
            var live = Sessions.SelectMany(s => s.Parties).Where(p => p.Ext == x).ToList();
            var status = live.Any(p => p.Status == "Answered") ? "CallConnected" : live.Any(p => p.Status == "Hold") ? "OnHold" : live.Any() ? "Ringing" : "NoCall";
            return new
            {
                extensionId = x.Id.ToString(), telephonyStatus = status, userStatus = x.UserStatus,
                presenceStatus = status == "NoCall" ? x.UserStatus : "Busy", meetingStatus = x.MeetingStatus, dndStatus = x.DndStatus,
                activeCalls = live.Select(p => new
                {
                    direction = p.Direction, from = p.From.phoneNumber ?? p.From.extensionNumber, fromName = p.From.name,
                    to = p.To.phoneNumber ?? p.To.extensionNumber, toName = p.To.name
                })
            };
        }

        /// <summary>Queues a party's change for its session's subscribers, and its extension's presence where that changed.</summary>
        private void Notify(Session s, Party p)
        {
            var due = DateTime.UtcNow.AddMilliseconds(150);
            var body = new { telephonySessionId = s.Id, parties = new[] { PartyJson(p) } };
            var account = $"/restapi/v1.0/account/{AccountInfo.Id}";
            Outbox.Writer.TryWrite((due, account + "/telephony/sessions", body));
            if (p.Ext == null) return;
            Outbox.Writer.TryWrite((due, $"{account}/extension/{p.Ext.Id}/telephony/sessions", body));
            var presence = Presence(p.Ext);
            var text = JsonSerializer.Serialize(presence, Json);
            if (LastPresence.GetValueOrDefault(p.Ext) == text) return;
            LastPresence[p.Ext] = text;
            Outbox.Writer.TryWrite((due, $"{account}/extension/{p.Ext.Id}/presence", presence));
        }

        private async Task Deliver()
        {
            await foreach (var (due, path, body) in Outbox.Reader.ReadAllAsync())
            {
                var wait = due - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait);
                List<(Sub, string)> targets;
                lock (this) targets = Subs.SelectMany(sub => sub.Filters.Where(f => f.Split('?')[0] == path).Select(f => (sub, f))).ToList();
                foreach (var (sub, filter) in targets)
                    await Send(sub, new { subscriptionId = sub.Id, @event = filter, body });
            }
        }

        private static async Task Send(Sub sub, object message)
        {
            await sub.Sending.WaitAsync();
            try
            {
                await sub.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, Json), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception)
            {
            }
            finally
            {
                sub.Sending.Release();
            }
        }

        /// <summary>A websocket: each Subscribe message names event filters, "~" standing for the token's account and extension.</summary>
        private async Task Socket(HttpContext ctx)
        {
            Ext x;
            lock (this) x = Auth(ctx.Request.Query["access_token"].ToString(), "ws");
            if (!ctx.WebSockets.IsWebSocketRequest || x == null)
            {
                ctx.Response.StatusCode = 401;
                return;
            }
            var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var sending = new SemaphoreSlim(1, 1);
            var mine = new List<Sub>();
            var buffer = new byte[16384];
            try
            {
                while (true)
                {
                    var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    // Each frame is read as a bare Subscribe object, whereas the real platform's
                    // websocket messages are two-element arrays of a header and a body.
                    var msg = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, r.Count)).RootElement;
                    var sub = new Sub
                    {
                        Id = NextId("sub-"), Socket = socket, Sending = sending,
                        Filters = msg.GetProperty("eventFilters").EnumerateArray()
                            .Select(f => f.GetString().Replace("/account/~", "/account/" + AccountInfo.Id).Replace("/extension/~", "/extension/" + x.Id)).ToArray()
                    };
                    lock (this) Subs.Add(sub);
                    mine.Add(sub);
                    await Send(sub, new { type = "SubscriptionCreated", requestId = Str(msg, "requestId"), subscriptionId = sub.Id });
                }
            }
            catch (WebSocketException)
            {
            }
            lock (this) Subs.RemoveAll(mine.Contains);
        }
    }
}

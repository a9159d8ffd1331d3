// Stand-in for the plugin's cloud-save service and update check: a small working server, state kept in --data.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudServer;

// Runs a small HTTP server for cloud saves and update checks, configured by "--name value" pairs
// from the command line and keeping its state in state.json and a blobs folder under the data
// directory, with "now" shifted by the clock offset. Health and latest-version requests are
// answered directly. Every other route reads the whole body and passes it to Server.Handle, which
// checks the mode, the minimum client version and read-only mode, then resolves a "Bearer
// id.token" header to an account under one lock, runs the handler and saves the state. Each
// account keeps up to six versions per slot, newest first, within per-account and whole-cloud byte
// limits. Further devices join with a one-use, ten-minute link code or a recovery key, and a save
// can be shared by code for seven days. An account unused for more than delete-after days is
// removed at its next call, and one idle for warn-idle days or more gets a warning that /v1/me
// reports once.
var opt = new Dictionary<string, string>();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i].StartsWith("--")) opt[args[i].Substring(2)] = args[++i];
string Opt(string k, string d) { return opt.TryGetValue(k, out var v) ? v : d; }

var s = new Server
{
    Dir = Opt("data", "cloud-data"),
    Mode = Opt("mode", "on"),
    Message = Opt("message", ""),
    MinVersion = Opt("min-version", "1.0.0"),
    Latest = Opt("latest", ""),
    Notes = Opt("notes", ""),
    MaxAccount = long.Parse(Opt("max-account-bytes", "104857600")),
    MaxCloud = long.Parse(Opt("max-cloud-bytes", "10737418240")),
    MaxDevices = int.Parse(Opt("max-devices", "5")),
    WarnIdle = int.Parse(Opt("warn-idle-days", "60")),
    DeleteAfter = int.Parse(Opt("delete-after-days", "180")),
    Offset = double.Parse(Opt("clock-offset-days", "0"), System.Globalization.CultureInfo.InvariantCulture),
};
s.Load();

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/v1/health", () => Results.Json(new { cloud = s.Mode, message = s.Message, minVersion = s.MinVersion }));
app.MapGet("/v1/latest", (HttpRequest q) =>
{
    if (q.Query["app"] != "saveanywhere") return Server.Err(404, "unknown_app");
    int l = Server.VersionNum(s.Latest);
    return Results.Json(new { update = l > 0 && l > Server.VersionNum(q.Query["have"]), version = s.Latest, notes = s.Notes });
});

void Api(string method, string pattern, bool needAuth, Func<Call, IResult> handler)
{
    app.MapMethods(pattern, new[] { method }, async (HttpContext ctx) =>
    {
        var ms = new MemoryStream();
        await ctx.Request.Body.CopyToAsync(ms);
        return s.Handle(ctx, ms.ToArray(), needAuth, handler);
    });
}

Api("POST", "/v1/signup", false, c => s.Signup());
Api("PUT", "/v1/slots/{slot}", true, s.Put);
Api("GET", "/v1/slots", true, s.List);
Api("GET", "/v1/slots/{slot}", true, c => s.Get(c, null));
Api("GET", "/v1/slots/{slot}/versions", true, s.Versions);
Api("GET", "/v1/slots/{slot}/versions/{version}", true, c => s.Get(c, c.Route("version")));
Api("DELETE", "/v1/slots/{slot}", true, s.DeleteSlot);
Api("POST", "/v1/link-code", true, s.LinkCode);
Api("POST", "/v1/link", false, s.Link);
Api("POST", "/v1/recovery-key", true, s.RecoveryKey);
Api("POST", "/v1/recover", false, s.Recover);
Api("POST", "/v1/logout-others", true, s.LogoutOthers);
Api("DELETE", "/v1/account", true, s.DeleteAccount);
Api("POST", "/v1/share", true, s.Share);
Api("GET", "/v1/share/{code}", true, s.GetShare);
Api("GET", "/v1/usage", true, c => Results.Json(new { bytes = s.AccountBytes(c.Acc), maxBytes = s.MaxAccount, devices = c.Acc.Tokens.Count, maxDevices = s.MaxDevices }));
Api("GET", "/v1/me", true, s.Me);

app.Run();

namespace CloudServer
{
    public class Ver
    {
        public string Version { get; set; }
        public DateTime Uploaded { get; set; }
        public string Meta { get; set; }
        public string Blob { get; set; }
        public long Size { get; set; }
    }

    public class Account
    {
        public string Id { get; set; }
        public List<string> Tokens { get; set; } = new();
        public string RecoveryKey { get; set; }
        public DateTime Used { get; set; }
        public int Idle { get; set; } = -1;   // idle days found at the first call after a long gap, until /v1/me reports it
        public int Seq { get; set; }
        public Dictionary<string, List<Ver>> Slots { get; set; } = new();   // newest version first
    }

    public class Share
    {
        public string Account { get; set; }
        public string Blob { get; set; }
        public string Meta { get; set; }
        public long Size { get; set; }
        public DateTime Expires { get; set; }
    }

    public class Code
    {
        public string Account { get; set; }
        public DateTime Expires { get; set; }
    }

    public class State
    {
        public Dictionary<string, Account> Accounts { get; set; } = new();
        public Dictionary<string, Share> Shares { get; set; } = new();
        public Dictionary<string, Code> Links { get; set; } = new();
    }

    // One authenticated request: the account, the caller's token and the request.
    public class Call
    {
        public HttpContext Ctx;
        public byte[] Body;
        public Account Acc;
        public string Token;
        public string Route(string k) { return Ctx.Request.RouteValues[k] as string; }
        public JsonNode Json()
        {
            try { return JsonNode.Parse(Body.Length > 0 ? Body : Encoding.UTF8.GetBytes("{}")) ?? new JsonObject(); }
            catch (JsonException) { return new JsonObject(); }
        }
    }

    public class Server
    {
        const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
        public string Dir, Mode, Message, MinVersion, Latest, Notes;
        public long MaxAccount, MaxCloud;
        public int MaxDevices, WarnIdle, DeleteAfter;
        public double Offset;
        State st = new();
        readonly object gate = new();
        static readonly JsonSerializerOptions jopt = new() { WriteIndented = true };

        DateTime Now { get { return DateTime.UtcNow.AddDays(Offset); } }
        string StatePath { get { return Path.Combine(Dir, "state.json"); } }

        public void Load()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "blobs"));
            if (File.Exists(StatePath)) st = JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath), jopt);
        }

        void Save()
        {
            File.WriteAllText(StatePath + ".tmp", JsonSerializer.Serialize(st, jopt));
            File.Move(StatePath + ".tmp", StatePath, true);
        }

        /// <summary>"1.9.2" to 1009002, the same way the plugin compares versions; -1 if not three numbers.</summary>
        public static int VersionNum(string v)
        {
            string[] n = (v ?? "").Trim().Split('.');
            if (n.Length != 3 || !int.TryParse(n[0], out int a) || !int.TryParse(n[1], out int b) || !int.TryParse(n[2], out int c)) return -1;
            return a * 1000000 + b * 1000 + c;
        }

        public static IResult Err(int code, string error, object extra = null)
        {
            var o = new JsonObject { ["error"] = error };
            if (extra != null) foreach (var kv in JsonSerializer.SerializeToNode(extra).AsObject()) o[kv.Key] = kv.Value?.DeepClone();
            return Results.Json(o, statusCode: code);
        }

        static string Random(int n, string chars)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < n; i++) sb.Append(chars[RandomNumberGenerator.GetInt32(chars.Length)]);
            return sb.ToString();
        }

        static string Hex(int bytes) { return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant(); }

        /// <summary>Capitals of the code alphabet only, so "k7qx-2m9p" matches "K7QX2M9P".</summary>
        static string Clean(string raw)
        {
            return new string((raw ?? "").ToUpperInvariant().Where(c => Alphabet.IndexOf(c) >= 0).ToArray());
        }

        /// <summary>A plugin save: a gzip stream whose BinaryWriter data starts with the string "SAVEANYWHERE1".</summary>
        static bool IsSave(byte[] b)
        {
            if (b.Length < 2 || b[0] != 0x1f || b[1] != 0x8b) return false;
            try
            {
                using var r = new BinaryReader(new GZipStream(new MemoryStream(b), CompressionMode.Decompress));
                return r.ReadString() == "SAVEANYWHERE1";
            }
            catch (Exception) { return false; }
        }

        static bool ValidSlot(string slot) { return slot == "auto" || (int.TryParse(slot, out int n) && n > 0 && n.ToString() == slot); }

        static string MetaOf(Call c)
        {
            string m = c.Ctx.Request.Headers["X-SA-Meta"].ToString();
            try { return JsonNode.Parse(m) is JsonObject ? m : null; }
            catch (JsonException) { return m.Length == 0 ? "{}" : null; }
        }

        string WriteBlob(byte[] data)
        {
            string name = Hex(16);
            File.WriteAllBytes(Path.Combine(Dir, "blobs", name), data);
            return name;
        }

        void DropBlob(string name) { File.Delete(Path.Combine(Dir, "blobs", name)); }

        IResult Bytes(Call c, string blob, string meta)
        {
            c.Ctx.Response.Headers["X-SA-Meta"] = meta;
            return Results.Bytes(File.ReadAllBytes(Path.Combine(Dir, "blobs", blob)), "application/octet-stream");
        }

        public long AccountBytes(Account a) { return a.Slots.Values.Sum(l => l.Sum(v => v.Size)); }
        long CloudBytes() { return st.Accounts.Values.Sum(AccountBytes) + st.Shares.Values.Where(x => x.Expires > Now).Sum(x => x.Size); }

        /// <summary>
        /// Every /v1 call but health and latest: mode off (503), old X-SA-Version (426), writes while
        /// read-only (503), then the token; also the idle bookkeeping, and the state is saved after.
        /// </summary>
        public IResult Handle(HttpContext ctx, byte[] body, bool needAuth, Func<Call, IResult> handler)
        {
            if (Mode == "off") return Err(503, "cloud_off", new { mode = Mode, message = Message });
            string have = ctx.Request.Headers["X-SA-Version"].ToString();
            if (have.Length > 0 && VersionNum(MinVersion) > 0 && VersionNum(have) < VersionNum(MinVersion))
                return Err(426, "update_required", new { minVersion = MinVersion });
            if (Mode == "readonly" && ctx.Request.Method != "GET") return Err(503, "read_only", new { mode = Mode, message = Message });
            lock (gate)
            {
                var c = new Call { Ctx = ctx, Body = body };
                string auth = ctx.Request.Headers.Authorization.ToString();
                if (auth.StartsWith("Bearer "))
                {
                    string[] p = auth.Substring(7).Trim().Split('.');
                    if (p.Length == 2 && st.Accounts.TryGetValue(p[0], out var a) && a.Tokens.Contains(p[1])) { c.Acc = a; c.Token = p[1]; }
                }
                if (c.Acc != null)
                {
                    double gap = (Now - c.Acc.Used).TotalDays;
                    if (gap > DeleteAfter) { Remove(c.Acc); c.Acc = null; }
                    else
                    {
                        if (gap >= WarnIdle) c.Acc.Idle = (int)gap;
                        c.Acc.Used = Now;
                    }
                }
                if (needAuth && c.Acc == null) { Save(); return Err(401, "unknown_token"); }
                IResult r = handler(c);
                Save();
                return r;
            }
        }

        void Remove(Account a)
        {
            foreach (var v in a.Slots.Values.SelectMany(l => l)) DropBlob(v.Blob);
            foreach (var kv in st.Shares.Where(x => x.Value.Account == a.Id).ToList()) { DropBlob(kv.Value.Blob); st.Shares.Remove(kv.Key); }
            foreach (var k in st.Links.Where(x => x.Value.Account == a.Id).Select(x => x.Key).ToList()) st.Links.Remove(k);
            st.Accounts.Remove(a.Id);
        }

        string NewDevice(Account a)
        {
            string t = Hex(16);
            a.Tokens.Add(t);
            a.Used = Now;
            return t;
        }

        public IResult Signup()
        {
            var a = new Account { Id = Hex(6) };
            st.Accounts[a.Id] = a;
            string t = NewDevice(a);
            return Results.Json(new { id = a.Id, token = t });
        }

        static JsonObject Entry(string slot, Ver v, int? count)
        {
            var o = new JsonObject { ["slot"] = slot, ["version"] = v.Version, ["uploaded"] = v.Uploaded.ToString("o"), ["meta"] = JsonNode.Parse(v.Meta) };
            if (count != null) o["versions"] = count;
            return o;
        }

        public IResult Put(Call c)
        {
            string slot = c.Route("slot");
            if (!ValidSlot(slot)) return Err(400, "bad_slot");
            if (!IsSave(c.Body)) return Err(415, "not_a_save");
            string meta = MetaOf(c);
            if (meta == null) return Err(400, "bad_meta");
            var list = c.Acc.Slots.GetValueOrDefault(slot) ?? new List<Ver>();
            long dropped = list.Count >= 6 ? list.Skip(5).Sum(v => v.Size) : 0;
            if (AccountBytes(c.Acc) - dropped + c.Body.Length > MaxAccount) return Err(413, "account_full");
            if (CloudBytes() - dropped + c.Body.Length > MaxCloud) return Err(507, "cloud_full");
            var nv = new Ver { Version = (++c.Acc.Seq).ToString(), Uploaded = Now, Meta = meta, Blob = WriteBlob(c.Body), Size = c.Body.Length };
            list.Insert(0, nv);
            while (list.Count > 6) { DropBlob(list[^1].Blob); list.RemoveAt(list.Count - 1); }
            c.Acc.Slots[slot] = list;
            return Results.Json(Entry(slot, nv, list.Count));
        }

        public IResult List(Call c)
        {
            var arr = new JsonArray();
            foreach (var kv in c.Acc.Slots.OrderBy(kv => kv.Key == "auto" ? 11 : int.Parse(kv.Key))) arr.Add(Entry(kv.Key, kv.Value[0], kv.Value.Count));
            return Results.Json(new JsonObject { ["slots"] = arr });
        }

        public IResult Get(Call c, string version)
        {
            var list = c.Acc.Slots.GetValueOrDefault(c.Route("slot"));
            var v = list?.FirstOrDefault(x => version == null || x.Version == version);
            return v == null ? Err(404, "not_found") : Bytes(c, v.Blob, v.Meta);
        }

        public IResult Versions(Call c)
        {
            string slot = c.Route("slot");
            var list = c.Acc.Slots.GetValueOrDefault(slot) ?? new List<Ver>();   // a slot with no copies has an empty list
            return Results.Json(new JsonObject { ["versions"] = new JsonArray(list.Select(v => (JsonNode)Entry(slot, v, null)).ToArray()) });
        }

        public IResult DeleteSlot(Call c)
        {
            string slot = c.Route("slot");
            if (!c.Acc.Slots.Remove(slot, out var list)) return Err(404, "not_found");
            foreach (var v in list) DropBlob(v.Blob);
            return Results.Json(new { slot, deleted = list.Count });
        }

        public IResult LinkCode(Call c)
        {
            string code;
            do code = Random(6, Alphabet); while (st.Links.ContainsKey(code));
            var e = new Code { Account = c.Acc.Id, Expires = Now.AddMinutes(10) };
            st.Links[code] = e;
            return Results.Json(new { code, expires = e.Expires.ToString("o") });
        }

        /// <summary>
        /// Gives the calling device a token on account a (link and recover), or 409 when a already
        /// has MaxDevices other devices. The device's old token, if any, is signed out, since it
        /// switches accounts.
        /// </summary>
        IResult Join(Call c, Account a, bool signOutOthers)
        {
            if (!signOutOthers && a.Tokens.Count(t => c.Acc != a || t != c.Token) >= MaxDevices)
                return Err(409, "too_many_devices", new { maxDevices = MaxDevices });
            if (signOutOthers) a.Tokens.Clear();
            if (c.Acc != null) c.Acc.Tokens.Remove(c.Token);
            return Results.Json(new { id = a.Id, token = NewDevice(a) });
        }

        public IResult Link(Call c)
        {
            string code = Clean((string)c.Json()["code"]);
            if (code.Length == 0) return Err(400, "no_code");
            if (!st.Links.TryGetValue(code, out var e) || !st.Accounts.TryGetValue(e.Account, out var a)) return Err(404, "unknown_code");
            if (e.Expires < Now) return Err(410, "expired");
            IResult r = Join(c, a, false);
            if (r is not IStatusCodeHttpResult { StatusCode: >= 400 }) st.Links.Remove(code);   // a code works once
            return r;
        }

        public IResult RecoveryKey(Call c)
        {
            string k = Random(20, Alphabet);
            c.Acc.RecoveryKey = k;   // replaces, and so cancels, any earlier key
            return Results.Json(new { recoveryKey = string.Join("-", Enumerable.Range(0, 5).Select(i => k.Substring(i * 4, 4))) });
        }

        public IResult Recover(Call c)
        {
            var j = c.Json();
            string k = Clean((string)j["recoveryKey"]);
            if (k.Length == 0) return Err(400, "no_key");
            var a = st.Accounts.Values.FirstOrDefault(x => x.RecoveryKey == k);
            if (a == null) return Err(404, "unknown_key");
            return Join(c, a, j["signOutOthers"] is JsonValue v && v.TryGetValue(out bool b) && b);
        }

        public IResult LogoutOthers(Call c)
        {
            c.Acc.Tokens.RemoveAll(t => t != c.Token);
            return Results.Json(new { devices = c.Acc.Tokens.Count });
        }

        public IResult DeleteAccount(Call c)
        {
            Remove(c.Acc);
            return Results.Json(new { deleted = c.Acc.Id });
        }

        public IResult Share(Call c)
        {
            if (!IsSave(c.Body)) return Err(415, "not_a_save");
            string meta = MetaOf(c);
            if (meta == null) return Err(400, "bad_meta");
            if (c.Body.Length > MaxAccount) return Err(413, "too_big");
            if (st.Shares.Values.Count(x => x.Account == c.Acc.Id && x.Expires > Now) >= 5) return Err(429, "too_many_shares");
            if (CloudBytes() + c.Body.Length > MaxCloud) return Err(507, "cloud_full");
            string code;
            do code = Random(8, Alphabet); while (st.Shares.ContainsKey(code));
            var sh = new Share { Account = c.Acc.Id, Blob = WriteBlob(c.Body), Meta = meta, Size = c.Body.Length, Expires = Now.AddDays(7) };
            st.Shares[code] = sh;
            return Results.Json(new { code, expires = sh.Expires.ToString("o") });
        }

        public IResult GetShare(Call c)
        {
            if (!st.Shares.TryGetValue(Clean(c.Route("code")), out var sh)) return Err(404, "unknown_code");
            if (sh.Expires < Now) return Err(410, "expired");
            return Bytes(c, sh.Blob, sh.Meta);
        }

        public IResult Me(Call c)
        {
            int idle = c.Acc.Idle;
            c.Acc.Idle = -1;   // warned once
            return Results.Json(new { warn = idle >= 0, idleDays = Math.Max(idle, 0), deleteAfterDays = DeleteAfter });
        }
    }
}

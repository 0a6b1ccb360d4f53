namespace SolroTix.Server.Services;

using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using SolroTix.Server.Data;
using SolroTix.Server.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Talks to the SolroTix license server and keeps <c>license.json</c> in the data folder current.
///
/// Every answer from the license server is an ECDSA P-256 signed payload. <b>The signature is what matters</b>:
/// <c>Sid</c>, <c>Machine</c> and the dates are all inside the <b>signed</b> payload, so a
/// <c>license.json</c> copied from another server or edited by hand is not accepted.
///
/// Licences bind to <see cref="SolroTix.Server.Infrastructure.ServerSettings.ServerId"/>, so a server that
/// keeps its settings keeps its licence and one that starts empty starts on Free.
/// </summary>
public sealed class LicenseService : BackgroundService
{
    public LicenseService(SettingsStore settings, AppPaths paths, IServiceScopeFactory scopes,
        IHttpClientFactory http, ILogger<LicenseService> log)
    {
        _settings = settings;
        _paths = paths;
        _scopes = scopes;
        _http = http;
        _log = log;
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Null members are left out,
    /// so a null lang or username is not sent at all.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The license server's public key (base64 SPKI). Its private half signs every licence.
    /// </summary>
    internal const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3t3KhgLtmu/6IApchAOXksacM4ORtg1I2Ta2Zvh/pFOIxJCb8jUPaUTfJ8PbdxoVAWjhmnijX2Pm4kOzxNavpw==";

    /// <summary>
    /// Where requests go when the configured license server cannot be reached.
    /// </summary>
    const string FallbackServer = "https://license-fallback.example";

    readonly SettingsStore _settings;
    readonly AppPaths _paths;
    readonly IServiceScopeFactory _scopes;
    readonly IHttpClientFactory _http;
    readonly ILogger<LicenseService> _log;

    readonly object _lock = new();
    LicenseState? _state;
    readonly SemaphoreSlim _checkNow = new(0);
    int _wantCheck;
    CancellationTokenSource _changed = new();

    /// <summary>
    /// The only file this service writes. The free state is never written to disk.
    /// </summary>
    string LicenseFile => Path.Combine(_paths.DataDir, "license.json");

    /// <summary>
    /// The server's current licence, with an expired trial or plan already turned into Free.
    /// </summary>
    public LicenseState Current { get { lock (_lock) return Effective(_state ??= LoadState()); } }

    /// <summary>
    /// The stored licence before an expired plan is turned into Free. The check loop plans its
    /// waits from this, so Expires and PaidUntil still count after they have passed.
    /// </summary>
    LicenseState Raw { get { lock (_lock) return _state ??= LoadState(); } }

    /// <summary>
    /// What Current reports once the licence has run out: Free. <c>ExpiredPlan</c> remembers the paid
    /// plan that ran out (not a trial), for the prompt to renew.
    /// </summary>
    static LicenseState Effective(LicenseState st)
    {
        // Fills in the options of an older file first, so a licence that runs out is reported from
        // the same shape as one that still runs.
        st = Modernize(st);
        // A trial ends at TrialUntil, and any plan but Free ends at Expires. A Free licence never
        // runs out. For example, home_plus with Expires yesterday becomes free, with ExpiredPlan
        // "home_plus".
        var past = st.Data.Trial && st.Data.TrialUntil is { } t && t < DateTime.UtcNow
                   || st.Data.Plan != "free" && st.Data.Expires is { } e && e < DateTime.UtcNow;
        if (!past)
            return st;
        return st with
        {
            ExpiredPlan = st.Data.Trial ? null : st.Data.Plan,
            Data = st.Data with { Plan = "free", Trial = false, Users = 1, Family = false,
                                  OwnVps = false, Remote = "none", RemoteUntil = null, Relay = null, PaymentIssue = false },
        };
    }

    /// <summary>
    /// A licence file without a <c>remote</c> value gets one derived from its plan, together with the
    /// user count and options that plan came with. A licence that carries a choice is taken at its word.
    /// </summary>
    static LicenseState Modernize(LicenseState st)
    {
        // Any Remote value, even "none", counts as a choice and is kept.
        if (st.Data.Remote != null)
            return st;
        var d = st.Data;
        // Math.Max only raises the count. A lifetime licence with 20 users keeps 20, and one with
        // 3 gets 15.
        return st with
        {
            Data = d.Plan switch
            {
                "lifetime"  => d with { Users = Math.Max(d.Users, 15), Family = true, Remote = "own", OwnVps = true },
                "home_plus" => d with { Users = Math.Max(d.Users, 6), Family = true, Remote = "relay" },
                // Developer is always offered both.
                "developer" => d with { Remote = "both" },
                _           => d,
            },
        };
    }

    /// <summary>
    /// Cancelled when <see cref="Current"/> changes; a new token is handed out for the next change.
    /// </summary>
    public CancellationToken ChangeToken { get { lock (_lock) return _changed.Token; } }

    void NotifyChanged()
    {
        CancellationTokenSource old;
        // The swap happens under the lock, but Cancel runs outside it. Cancel runs the registered
        // callbacks on this thread, and this keeps them from running while the lock is held.
        lock (_lock) { old = _changed; _changed = new(); }
        old.Cancel();
        old.Dispose();
    }

    /// <summary>Have license.json checked against the license server now rather than on the next daily pass.</summary>
    public void RequestCheck()
    {
        // The flag tells the loop that this wake should run a check. Store releases the semaphore
        // without setting it.
        Interlocked.Exchange(ref _wantCheck, 1);
        _checkNow.Release();
    }

    /// <summary>
    /// The ids of the users who may upload: everyone while there are no more than <paramref name="limit"/>
    /// accounts, otherwise only the administrators.
    /// </summary>
    public static IQueryable<int> UploadingUserIds(AppDb db, int limit) =>
        db.Users.Count() > limit ? db.Users.Where(u => u.IsAdmin).Select(u => u.Id)
                                 : db.Users.Select(u => u.Id);

    /// <summary>
    /// Null when <paramref name="userId"/> may upload, otherwise why not.
    /// </summary>
    public async Task<string?> UploadDenied(AppDb db, int userId)
    {
        var st = Current;
        // The limit is on accounts, not uploads. With a limit of 1 and three accounts, only
        // administrators may upload.
        if (!await UploadingUserIds(db, st.Data.Users).ContainsAsync(userId))
            return L.T("srv.licenseUserOverLimit", st.Data.Users);
        return null;
    }

    LicenseState LoadState()
    {
        var s = _settings.Current;
        try
        {
            if (File.Exists(LicenseFile))
            {
                var json = File.ReadAllText(LicenseFile);
                var file = JsonSerializer.Deserialize<SignedLicense>(json, Json);
                if (file is not null)
                {
                    // The check uses this server's id and machine hash, so a file signed for
                    // another server or machine fails here.
                    var data = Verify(file, s.ServerId, MachineId.Hash(s.ServerId));
                    // Store writes the file on each accepted licence, so its write time stands for
                    // the last successful check.
                    if (data is not null)
                        return new(data, Signed: true, LastCheck: File.GetLastWriteTimeUtc(LicenseFile), LastError: null);
                }
                _log.LogWarning("license.json is invalid or belongs to another server — using Free");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning("Could not read license.json: {Message}", ex.Message);
        }
        // Anything unreadable, unsigned or foreign ends here, and license.json is left as it is.
        return new(DefaultFree(s), Signed: false, LastCheck: null, LastError: null);
    }

    /// <summary>
    /// 1 user, everything off. Deliberately not a file.
    /// </summary>
    static LicenseData DefaultFree(ServerSettings s) => new()
    {
        Sid = s.ServerId, Plan = "free", Users = 1, Remote = "none",
        Issued = DateTime.UtcNow,
    };

    /// <summary>
    /// Validates a signed licence against the exact payload bytes that were signed, and checks that it
    /// belongs to this server and machine.
    /// </summary>
    public static LicenseData? Verify(SignedLicense file, string serverId, string machine)
    {
        try
        {
            // The signature is checked over these decoded bytes, and the same bytes are then
            // deserialized. The JSON is never re-serialized before the check.
            var payload = Base64Url(file.Payload);
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            // VerifyData expects the fixed-size r||s form, 64 bytes for P-256.
            if (!ec.VerifyData(payload, Base64Url(file.Sig), HashAlgorithmName.SHA256))
                return null;
            var data = JsonSerializer.Deserialize<LicenseData>(payload, Json);
            // A payload whose V is not 1 is refused even when its signature is good.
            return data is not null && data.V == 1
                && data.Sid == serverId && data.Machine == machine
                ? data : null;
        }
        catch
        {
            // Bad base64, a bad signature length or bad JSON all mean "not a licence", not an
            // error.
            return null;
        }
    }

    static byte[] Base64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding base64url drops. A length of 22 gets (4 - 2) % 4 = 2 '=' and a
        // length of 24 gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var s = _settings.Current;
        // The first start creates the secret and the first-seen date. After that both stay fixed,
        // because Update only fills them when they are empty.
        if (s.LicenseFirstSeen is null || String.IsNullOrEmpty(s.LicenseSecret))
        {
            _settings.Update(s =>
            {
                var first = s.LicenseFirstSeen ?? DateTime.UtcNow;
                if (s.LicenseFirstSeen is null)
                    s.LicenseFirstSeen = first;
                // 64 hex chars (= 32 random bytes).
                if (String.IsNullOrEmpty(s.LicenseSecret))
                    s.LicenseSecret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            });
        }

        lock (_lock) _state = LoadState();   // LicenseFirstSeen may have just been set above
        NotifyChanged();
        // This is not awaited. It runs next to the check loop until stoppingToken is cancelled.
        WatchRemoteExpiry(stoppingToken);

        // A moment after startup, so booting doesn't wait on the network.
        await Delay(TimeSpan.FromSeconds(10), stoppingToken);
        var firstPass = true;
        var ok = false;

        while (!stoppingToken.IsCancellationRequested)
        {
            if (firstPass)
            {
                // firstPass is true on the first pass and after any wake that asks for a check,
                // not only on the first pass.
                ok = await CheckOnce(stoppingToken);   // a failure retries in an hour
            }
            // While a payment is pending, check often so the licence arrives soon after it settles.
            var wait = !ok ? TimeSpan.FromHours(1)
                     : Raw.Data.PendingPayment ? TimeSpan.FromMinutes(2)
                     : TimeSpan.FromHours(24);
            // Check again shortly after the licence expires.
            if (Raw.Data.Expires is { } due && due - DateTime.UtcNow + TimeSpan.FromMinutes(2) is { } t && t > TimeSpan.Zero && t < wait)
                wait = t;
            // …and shortly after the paid period ends, while the licence itself still runs.
            if (Raw.Data.PaidUntil is { } paidUntil && Raw.Data.Expires is { } end && end > paidUntil)
            {
                var now = DateTime.UtcNow;
                // Before PaidUntil it waits until two minutes after it. For example, PaidUntil
                // 10:00 at 09:30 waits 32 minutes. After PaidUntil it polls every two minutes
                // while the licence runs, and after the end it changes nothing.
                var credit = paidUntil + TimeSpan.FromMinutes(2) > now ? paidUntil + TimeSpan.FromMinutes(2) - now
                           : now < end ? TimeSpan.FromMinutes(2)
                           : wait;
                if (credit < wait)
                    wait = credit;
            }
            // A wake from Release returns true, a timeout returns false, and shutdown also returns
            // false so the loop ends.
            var wokeEarly = await Delay(wait, stoppingToken);
            // The wait running out means a regular check; waking early only means one when it was asked for
            // (and not, for example, because a licence was just stored).
            firstPass = !wokeEarly || Interlocked.Exchange(ref _wantCheck, 0) == 1;
            // A wake with no check request comes from Store, meaning a licence just arrived, so
            // the next wait is planned as after a success.
            if (!firstPass)
                ok = true;
        }
    }

    /// <summary>
    /// Watches, once a minute, whether remote access is still allowed — a trial or plan running out changes
    /// that the moment its date passes — and tells listeners when it changes.
    /// </summary>
    async Task WatchRemoteExpiry(CancellationToken ct)
    {
        // Only a change from the last value seen is announced, not every minute's reading.
        var was = Current.RemoteAllowed;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
            catch (OperationCanceledException) { break; }
            var now = Current.RemoteAllowed;
            if (now != was)
            {
                was = now;
                NotifyChanged();
            }
        }
    }

    /// <summary>Sleeps, but wakes early when something asks for a check now. Returns whether it woke early.</summary>
    async Task<bool> Delay(TimeSpan wait, CancellationToken ct)
    {
        try
        {
            // A release that is not awaited stays counted and wakes the next wait at once.
            return await _checkNow.WaitAsync(wait, ct);
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>How many accounts this server has.</summary>
    async Task<int> UserCount(CancellationToken ct)
    {
        using var scope = _scopes.CreateScope();
        // This uses a scope of its own, disposed once the count is read.
        return await scope.ServiceProvider.GetRequiredService<AppDb>().Users.CountAsync(ct);
    }

    /// <summary>
    /// One round-trip with the license server. Only <c>license.json</c> is touched on success — the
    /// signature check is what makes that safe. Returns whether it succeeded.
    /// </summary>
    public async Task<bool> CheckOnce(CancellationToken ct, bool force = false)
    {
        var s = _settings.Current;
        var count = await UserCount(ct);
        // On success Call has already stored and announced the licence, so only the result is
        // passed on.
        var reason = await Call("/v1/license/check", new
        {
            serverId = s.ServerId,
            machineSecret = s.LicenseSecret,
            machineHash = MachineId.Hash(s.ServerId),
            pcHash = MachineId.PcHash(),
            version = "0.18.3",
            users = count,
            firstSeen = s.LicenseFirstSeen,
            heardFrom = s.HeardFrom,
        }, ct);
        return reason is null;
    }

    /// <summary>
    /// A licence request a phone can forward to the license server, signed with HMAC-SHA256 so the
    /// license server can tell it came from this server. The secret itself never leaves this process.
    /// </summary>
    public async Task<object> PhoneRequest(CancellationToken ct)
    {
        var s = _settings.Current;
        var machine = MachineId.Hash(s.ServerId);
        var pc = MachineId.PcHash();
        var count = await UserCount(ct);
        const string v = "0.18.3";
        var ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        // The body is sent as a finished string, so the phone forwards exactly the bytes the HMAC
        // covers. Re-serializing it would break the signature.
        var body = JsonSerializer.Serialize(
            new { serverId = s.ServerId, machineHash = machine, pcHash = pc, version = v, users = count, ts }, Json);
        // The HMAC key is the lowercase hex SHA-256 of the uppercased secret.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s.LicenseSecret.ToUpperInvariant()))).ToLowerInvariant()));
        var sig = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).ToLowerInvariant();
        // The trailing '/' is cut so the phone can append a path such as "/v1/license/check".
        return new { body, sig, licenseServer = s.LicenseServer.TrimEnd('/'), lastCheck = Raw.LastCheck };
    }

    /// <summary>
    /// Takes a licence a phone obtained for this server with <see cref="PhoneRequest"/> and keeps it, once its
    /// signature, server and machine check out. Returns null on success, or the reason.
    /// </summary>
    public string? AcceptPhoneLicense(SignedLicense file)
    {
        var s = _settings.Current;
        var data = Verify(file, s.ServerId, MachineId.Hash(s.ServerId));
        // A licence for another server or machine gets the same reason as a forged one.
        if (data is null) return "bad license signature";
        // An older licence arriving after a newer one (two requests in flight) is ignored.
        if (Raw.Signed && data.Issued < Raw.Data.Issued)
            return null;

        // Store writes the file, updates the state and announces a change.
        Store(file, data);
        return null;
    }

    /// <summary>
    /// Redeems a purchase of <paramref name="product"/> and keeps the licence it is answered with.
    /// Any reason it cannot be taken is returned as text for the page to show.
    /// </summary>
    public async Task<string?> Purchase(string product, string purchaseToken, CancellationToken ct)
    {
        var s = _settings.Current;
        var reason = await Call("/v1/license/purchase", new
        {
            serverId = s.ServerId,
            machineSecret = s.LicenseSecret,
            machineHash = MachineId.Hash(s.ServerId),
            pcHash = MachineId.PcHash(),
            version = "0.18.3",
            product,
            purchaseToken,
        }, ct);
        // A pending payment earns the licence shortly, so check again soon.
        if (reason is not null && reason.Contains("pending", StringComparison.OrdinalIgnoreCase))
            RequestCheck();
        // Null means a licence arrived and was stored. A "pending" reason has already asked for an
        // early check.
        return reason;
    }

    /// <summary>
    /// Asks the license server to mail a verification code to <paramref name="email"/>. Returns null
    /// on success, or the reason for display.
    /// </summary>
    public async Task<string?> SetupEmailCode(string email, string? lang, CancellationToken ct)
    {
        var s = _settings.Current;
        return await PostOnly("/v1/license/email-code", new
        {
            serverId = s.ServerId,
            machineSecret = s.LicenseSecret,
            machineHash = MachineId.Hash(s.ServerId),
            pcHash = MachineId.PcHash(),
            version = "0.18.3",
            email,
            lang,
            serverName = s.ServerName,
            firstSeen = s.LicenseFirstSeen,
        }, ct);
    }

    /// <summary>
    /// Confirms a code previously sent to <paramref name="email"/> and keeps the licence the license server
    /// answers with. Returns null on success, otherwise the reason for display.
    /// </summary>
    public async Task<string?> ConfirmSetupEmail(string email, string code, CancellationToken ct)
    {
        var s = _settings.Current;
        var serverId = s.ServerId;
        var secret = s.LicenseSecret;
        var machine = MachineId.Hash(s.ServerId);
        var pc = MachineId.PcHash();
        var version = "0.18.3";
        var count = await UserCount(ct);

        return await Call("/v1/license/email-confirm", new
        {
            serverId, machineSecret = secret, machineHash = machine, pcHash = pc, version, users = count,
            email, code, firstSeen = s.LicenseFirstSeen,
        }, ct);
    }

    /// <summary>
    /// A POST to the license server that wants nothing back but a yes or no. A non-success status or a
    /// network failure is a reason to show, not an exception.
    /// </summary>
    async Task<string?> PostOnly(string path, object body, CancellationToken ct)
    {
        try
        {
            // Going through Post means the fallback address is tried here too. The answer is not a
            // licence, so nothing is stored.
            using var res = await Post(_http.CreateClient("license"), path, body, ct);
            if (res.IsSuccessStatusCode)
                return null;
            // The license server's "error" text is used when it gives one, otherwise the status,
            // e.g. "HTTP 502".
            var error = TryError(await res.Content.ReadAsStringAsync(ct)) ?? $"HTTP {(int)res.StatusCode}";
            _log.LogWarning("License server {Path}: {Error}", path, error);
            return error;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // On shutdown, let the cancellation unwind.
            if (ct.IsCancellationRequested)
                throw;
            _log.LogWarning("License server {Path}: {Error}", path, ex.Message);
            return ex.Message;
        }
    }

    /// <summary>
    /// Asks the license server to mail a code — for confirming a recovery address and for signing in on
    /// one that has changed. Returns null on success, or the reason for display.
    /// </summary>
    public async Task<string?> SendCode(string email, string code, string purpose, string? lang, CancellationToken ct, string? username = null)
    {
        var s = _settings.Current;
        try
        {
            using var res = await Post(_http.CreateClient("license"), "/v1/mail/code", new
            {
                serverId = s.ServerId,
                machineSecret = s.LicenseSecret,
                machineHash = MachineId.Hash(s.ServerId),
                version = "0.18.3",
                email, code, purpose, lang,
                serverName = s.ServerName,
                username,
            }, ct);
            if (res.IsSuccessStatusCode)
                return null;
            var error = TryError(await res.Content.ReadAsStringAsync(ct)) ?? $"HTTP {(int)res.StatusCode}";
            _log.LogWarning("Mail via license server: {Error}", error);
            return error;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException)
        {
            // On shutdown, let the cancellation unwind.
            if (ct.IsCancellationRequested)
                throw;
            _log.LogWarning("Mail via license server: {Error}", ex.Message);
            return ex.Message;
        }
    }

    /// <summary>
    /// A round-trip that should bring back a licence: returns null when a licence arrived, otherwise the
    /// reason the license server gave (if it answered at all) or the network error. <c>license.json</c>
    /// is only ever written from a response that verified — a failed check changes nothing on disk.
    /// </summary>
    async Task<string?> Call(string path, object body, CancellationToken ct)
    {
        string reason;
        try
        {
            var client = _http.CreateClient("license");
            using var res = await Post(client, path, body, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            if (res.IsSuccessStatusCode)
            {
                // A body that is not a SignedLicense throws JsonException, which the catch below
                // turns into a reason.
                var file = JsonSerializer.Deserialize<SignedLicense>(text, Json);
                if (file is not null)
                {
                    var s = _settings.Current;
                    var data = Verify(file, s.ServerId, MachineId.Hash(s.ServerId));
                    if (data is not null)
                    {
                        Store(file, data);
                        return null;
                    }
                }
                // A success status with a body that fails Verify is treated like a refusal, and
                // nothing is written.
                reason = "bad license signature";
            }
            else
                reason = TryError(text) ?? $"HTTP {(int)res.StatusCode}";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Net.Sockets.SocketException)
        {
            // On shutdown, let the cancellation unwind.
            if (ct.IsCancellationRequested)
                throw;
            reason = ex.Message;
        }
        _log.LogWarning("License server: {Error}", reason);
        // The error is kept only in memory. The licence on disk and its data are unchanged.
        lock (_lock) _state = (_state ?? LoadState()) with { LastError = reason };
        return reason;
    }

    void Store(SignedLicense file, LicenseData data)
    {
        // The file is written to a temporary name and then moved over license.json. A crash
        // mid-write leaves the old licence readable.
        var tmp = LicenseFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(file, Json));
        File.Move(tmp, LicenseFile, overwrite: true);

        // This is read before _state is replaced, so the log and the change notice compare old
        // against new.
        var before = Current;
        lock (_lock)
            _state = new(data, Signed: true, LastCheck: DateTime.UtcNow, LastError: null);
        // Wake the background loop so it re-plans its wait for the new licence.
        _checkNow.Release();
        // Logs only a change of plan, not each renewal.
        if (before.Data.Plan != data.Plan)
            _log.LogInformation("License plan: {Plan}", data.Plan);
        // Only a change that matters to what the server allows is announced.
        if (Comparable(before.Data) != Comparable(data))
            NotifyChanged();
    }

    /// <summary>
    /// The licence minus the fields that are re-stamped on every check (<c>issued</c>, <c>expires</c> and
    /// the relay pass's expiry and signature), so comparing two copies ignores a check that changed nothing.
    /// </summary>
    static LicenseData Comparable(LicenseData d)
    {
        // A daily check that only moves Issued and Expires forward compares equal, so listeners
        // are not woken for it.
        return d with { Issued = default, Expires = null, Relay = d.Relay is { } r ? r with { Exp = default, Sig = "" } : null };
    }

    /// <summary>
    /// Posts to the configured license server, and to the fallback address when that cannot be reached.
    /// </summary>
    async Task<HttpResponseMessage> Post(HttpClient client, string path, object body, CancellationToken ct)
    {
        // The trailing '/' is cut so every path can start with '/'.
        var primary = _settings.Current.LicenseServer.TrimEnd('/');
        try
        {
            // Only a failure to connect or send (HttpRequestException) goes to the fallback. A
            // timeout or an error status does not.
            return await client.PostAsJsonAsync(primary + path, body, Json, ct);
        }
        catch (HttpRequestException ex) when (primary != FallbackServer && !ct.IsCancellationRequested)
        {
            // The filter keeps this from retrying the same address when the fallback is itself
            // configured, and from retrying on shutdown.
            _log.LogInformation("License server {Url} unreachable ({Message}), trying the fallback address", primary, ex.Message);
            return await client.PostAsJsonAsync(FallbackServer + path, body, Json, ct);
        }
    }

    static string? TryError(string text)
    {
        try
        {
            // A body that is not JSON, or has no "error" string, gives null, and callers then fall
            // back to the HTTP status.
            return JsonDocument.Parse(text).RootElement.GetProperty("error").GetString();
        }
        catch { return null; }
    }

    // --- Managing the licence from this computer -----------------------------

    /// <summary>
    /// True when the request comes from this computer or the network it is on.
    /// </summary>
    public static bool FromLocalNetwork(Microsoft.AspNetCore.Http.HttpContext ctx)
    {
        // A forwarding header means a proxy is in front and the <i>real</i> client is not this machine —
        // even if the proxy is on it.
        if (ctx.Request.Headers.ContainsKey("X-Forwarded-For") ||
            ctx.Request.Headers.ContainsKey("CF-Connecting-IP") ||
            ctx.Request.Headers.ContainsKey("Forwarded"))
            return false;
        // A connection with no remote address, for example one made in-process, never counts as
        // local.
        return ctx.Connection.RemoteIpAddress is { } ip && IsLocalAddress(ip);
    }

    /// <summary>
    /// This computer, or a network it is on: loopback, private and link-local addresses.
    /// </summary>
    public static bool IsLocalAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip))
            return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var b = ip.GetAddressBytes();
            return LocalNetwork.IsPrivate(ip) || (b[0] == 169 && b[1] == 254);
        }
        // Masking the low bit of the first byte matches both fc and fd. For example, fd12:: gives
        // 0xFD & 0xFE = 0xFC.
        return ip.IsIPv6LinkLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;   // fc00::/7, the IPv6 private range
    }

    /// <summary>
    /// A licence, exactly as the license server issued it — the base64url payload and its signature,
    /// kept as they are so the signature can be checked against the original bytes.
    /// </summary>
    public sealed record SignedLicense(string Payload, string Sig);
}

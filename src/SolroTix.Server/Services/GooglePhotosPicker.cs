using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using SolroTix.Server.Infrastructure;

namespace SolroTix.Server.Services;

/// <summary>Fetches the items a person picked in Google Photos' picker and
/// stores them for their account, one import per account at a time.</summary>
public sealed class GooglePhotosPicker(
    GoogleImport import,
    IHttpClientFactory http,
    IConfiguration config,
    ILogger<GooglePhotosPicker> log)
{
    // A Google token lasts about an hour. After a refusal the phone is given
    // this long to hand a fresh one; the person may need to sign in again.
    static readonly TimeSpan TokenWait = TimeSpan.FromMinutes(5);

    sealed class Job
    {
        public volatile string State = "running";
        public volatile string Token = "";
        /// <summary>
        /// At most one release is held. Several tokens handed in before the job wakes collapse into
        /// one wake-up, and the newest Token is used.
        /// </summary>
        public readonly SemaphoreSlim FreshToken = new(0, 1);
        public readonly CancellationTokenSource Cts = new();
        public int Found, Done, Imported, Skipped, Failed;
        public string? Message;
        /// <summary>
        /// A job waiting for a token still counts as running, so a second Start is refused and
        /// UpdateToken is accepted.
        /// </summary>
        public bool Running => State is "running" or "waitingToken";
    }

    sealed class TokenExpiredException() : Exception("Google access token refused");

    readonly object _lock = new();
    readonly Dictionary<int, Job> _jobs = new();

    Uri BaseUrl => new(config["GooglePhotosPicker:BaseUrl"] ?? "https://photospicker.googleapis.com/");

    public string? Start(int userId, string sessionId, string accessToken)
    {
        if (sessionId.Length == 0 || accessToken.Length == 0) return L.T("srv.googleImportMissing");
        var job = new Job { Token = accessToken };
        lock (_lock)
        {
            // A done, failed or cancelled job is replaced, and its progress is dropped.
            if (_jobs.TryGetValue(userId, out var old) && old.Running) return L.T("srv.googleImportBusy");
            _jobs[userId] = job;
        }
        // Run catches every exception and reports only through the job's state.
        _ = Task.Run(() => Run(userId, sessionId, job));
        return null;
    }

    public bool UpdateToken(int userId, string accessToken)
    {
        lock (_lock)
        {
            if (accessToken.Length == 0 || !_jobs.TryGetValue(userId, out var job) || !job.Running) return false;
            job.Token = accessToken;
            // The semaphore is full when an earlier token was never consumed. The newer token has
            // already replaced it.
            try { job.FreshToken.Release(); } catch (SemaphoreFullException) { }
            return true;
        }
    }

    public void Cancel(int userId)
    {
        lock (_lock) if (_jobs.TryGetValue(userId, out var job)) job.Cts.Cancel();
    }

    public object Snapshot(int userId)
    {
        lock (_lock)
        {
            var job = _jobs.GetValueOrDefault(userId);
            return new
            {
                state = job?.State ?? "idle",
                found = job?.Found ?? 0, done = job?.Done ?? 0, imported = job?.Imported ?? 0,
                skipped = job?.Skipped ?? 0, failed = job?.Failed ?? 0,
                message = job?.Message,
            };
        }
    }

    async Task Run(int userId, string sessionId, Job job)
    {
        var ct = job.Cts.Token;
        // A video can take longer than any fixed timeout; Cancel stops a stuck one.
        using var client = http.CreateClient();
        client.Timeout = Timeout.InfiniteTimeSpan;
        try
        {
            string? pageToken = null;
            do
            {
                var url = "v1/mediaItems?sessionId=" + Uri.EscapeDataString(sessionId)
                    + (pageToken is null ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken));
                using var res = await Send(client, job, HttpMethod.Get, new Uri(BaseUrl, url), ct);
                using var page = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
                var items = page.RootElement.TryGetProperty("mediaItems", out var m) ? m.EnumerateArray().ToList() : [];
                // Found grows page by page, so it stays below the final count while pages remain.
                job.Found += items.Count;
                foreach (var item in items) await Fetch(client, userId, job, item, ct);
                // Paging continues until Google returns no next page token.
                pageToken = page.RootElement.TryGetProperty("nextPageToken", out var next) ? next.GetString() : null;
            } while (!string.IsNullOrEmpty(pageToken));

            // The session is of no more use; Google asks apps to delete it.
            try { (await Send(client, job, HttpMethod.Delete, new Uri(BaseUrl, "v1/sessions/" + Uri.EscapeDataString(sessionId)), ct)).Dispose(); }
            catch (HttpRequestException ex) { log.LogInformation("Picker session not deleted: {Message}", ex.Message); }
            job.State = "done";
        }
        catch (OperationCanceledException) { job.State = "cancelled"; }
        catch (TokenExpiredException)
        {
            job.Message = L.T("srv.googleTokenExpired");
            job.State = "failed";
        }
        catch (Exception ex)
        {
            log.LogWarning("Google Photos import: {Message}", ex.Message);
            job.Message = L.T("srv.importFailed", ex.Message);
            job.State = "failed";
        }
    }

    async Task Fetch(HttpClient client, int userId, Job job, JsonElement item, CancellationToken ct)
    {
        var file = item.GetProperty("mediaFile");
        var name = file.GetProperty("filename").GetString() ?? "";
        var temp = import.TempPath();
        try
        {
            var video = item.TryGetProperty("type", out var t) && t.GetString() == "VIDEO";
            // Video items get "=dv" appended to the base URL, and all other items get "=d".
            var url = file.GetProperty("baseUrl").GetString() + (video ? "=dv" : "=d");
            // Send reads only the headers first, so the body streams straight into the temp file
            // rather than into memory.
            using (var res = await Send(client, job, HttpMethod.Get, new Uri(url), ct))
            await using (var fs = File.Create(temp))
                await res.Content.CopyToAsync(fs, ct);

            // Without a parsable createTime the item is dated now. AssumeUniversal reads a time
            // without an offset as UTC.
            var taken = item.TryGetProperty("createTime", out var c)
                && DateTimeOffset.TryParse(c.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d)
                ? d.UtcDateTime : DateTime.UtcNow;
            var mime = file.TryGetProperty("mimeType", out var mt) && mt.GetString() is { Length: > 0 } s ? s : MimeTypes.For(name);
            if (await import.StoreAsync(userId, temp, name, taken, mime)) job.Imported++;
            else job.Skipped++;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not TokenExpiredException)
        {
            // Cancellation and an expired token pass through and end the whole job. Any other
            // error only fails this item.
            job.Failed++;
            log.LogWarning("Google Photos item {Name} failed: {Message}", name, ex.Message);
        }
        finally
        {
            // Left behind only when the item did not make it into storage.
            try { File.Delete(temp); } catch { }
        }
        // Failed items are counted too, so Done reaches Found.
        job.Done++;
    }

    // Sends with the job's current token. On a refusal the token has likely
    // expired: wait for a fresh one from the phone, then try again.
    async Task<HttpResponseMessage> Send(HttpClient client, Job job, HttpMethod method, Uri url, CancellationToken ct)
    {
        while (true)
        {
            // A new request is built on every pass because HttpClient will not send the same
            // message twice.
            using var req = new HttpRequestMessage(method, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", job.Token);
            var res = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            // Only a 401 leads to the wait. Any other error status throws HttpRequestException
            // after the response is disposed.
            if (res.StatusCode != HttpStatusCode.Unauthorized)
            {
                try { return res.EnsureSuccessStatusCode(); }
                catch { res.Dispose(); throw; }
            }
            res.Dispose();
            job.State = "waitingToken";
            // If no fresh token arrives within five minutes, the job fails with
            // TokenExpiredException. Cancellation during the wait ends the job as cancelled.
            if (!await job.FreshToken.WaitAsync(TokenWait, ct)) throw new TokenExpiredException();
            job.State = "running";
        }
    }
}

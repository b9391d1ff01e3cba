using System.Buffers;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using LfExport.Util;

namespace LfExport.Sources;

/// <summary>
/// Laserfiche API Server REST API v1/v2: the sign-in is a POST to a Token endpoint, listing is
/// GET /Entries/{id}/Laserfiche.Repository.Folder/children (v1) or /Entries/{id}/Folder/Children (v2),
/// fields are GET /Entries/{id}/fields, and the document is either GET /Entries/{id}/Laserfiche.Repository.Document/edoc
/// (bytes, v1) or POST /Entries/{id}/Export or /ExportAsync (v2), which answers with a link to
/// the generated file.
/// </summary>
public sealed class LfRestSource : ISource, IDisposable
{
    private readonly AppConfig _cfg;
    private readonly ApiConfig _api;
    private readonly string _password;
    private readonly HttpClient _http;
    private readonly string _base;
    private readonly Uri _baseUri;
    private readonly string _repo;      // escaped repository id
    private readonly bool _v2;

    private TokenInfo? _tokenInfo;
    private string? _tokenUrl;          // the endpoint that answered, reused for renewals
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    // One shared server outage at a time: all workers wait for the same probe task instead of each answering for itself
    private readonly object _outageGate = new();
    private Task? _outageProbe;
    private Task<bool>? _quickProbe;
    /// <summary>
    /// Read without the lock on every request, so it is volatile.
    /// </summary>
    private volatile string? _outageGaveUp;   // set when the server did not answer within Api.OutageWaitMinutes; every later request stops at once

    public LfRestSource(AppConfig cfg, string password)
    {
        _cfg = cfg;
        _api = cfg.Api;
        _password = password;
        // The trailing slash is trimmed for string joins, and _baseUri gets one back so relative
        // links resolve under it.
        _base = _api.BaseUrl.Trim().TrimEnd('/');
        _baseUri = new Uri(_base + "/");
        _repo = Uri.EscapeDataString(_api.RepositoryId.Trim());
        // Any version other than "v1" selects v2.
        _v2 = !_api.Version.Trim().Equals("v1", StringComparison.OrdinalIgnoreCase);

        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = Math.Max(4, Math.Max(2 * cfg.Parallelism, cfg.ListParallelism + cfg.Parallelism)),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            UseProxy = _api.UseSystemProxy,
            AllowAutoRedirect = true,   // edoc downloads may redirect to object storage
            MaxAutomaticRedirections = 5,
        };
        if (_api.IgnoreTlsErrors)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            Log.Warn("Api.IgnoreTlsErrors is on: the server certificate is not checked. Use only on the internal network.");
        }
        // Every request sets its own limit through a linked CancellationTokenSource.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };   // per request timeouts only, so big downloads are never cut off
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("LfExport/" + (typeof(LfRestSource).Assembly.GetName().Version?.ToString(3) ?? "0"));
    }

    public string Describe => $"Laserfiche API Server {_base} (API {(_v2 ? "v2" : "v1")}, repository {_api.RepositoryId}, user {_api.Username})";

    private string ApiRoot => $"{_base}/{(_v2 ? "v2" : "v1")}/Repositories/{_repo}";

    /// <summary>
    /// Never below 10 s, whatever Api.TimeoutSeconds says.
    /// </summary>
    private TimeSpan ApiTimeout => TimeSpan.FromSeconds(Math.Max(10, _api.TimeoutSeconds));
    private TimeSpan OutageWait => TimeSpan.FromMinutes(_api.OutageWaitMinutes);
    /// <summary>
    /// For example, 0.5 min is shown as "30 s".
    /// </summary>
    private string OutageWaitText => OutageWait.TotalMinutes >= 1 ? $"{OutageWait.TotalMinutes:0} min" : $"{OutageWait.TotalSeconds:0} s";

    /// <summary>Token endpoints to try, best first: an explicit Api.TokenPath wins, otherwise the natural spot for the chosen API version, then the fallback.</summary>
    private IEnumerable<string> TokenUrls()
    {
        if (!string.IsNullOrWhiteSpace(_api.TokenPath))
        {
            // The {repositoryId} placeholder takes the escaped id and is matched
            // case-insensitively. An explicit path is the only candidate tried.
            yield return _base + "/" + _api.TokenPath.Trim().TrimStart('/').Replace("{repositoryId}", _repo, StringComparison.OrdinalIgnoreCase);
            yield break;
        }
        if (_v2)
        {
            // For v2, both v2 endpoints are tried before the v1 fallback.
            yield return _base + "/v2/" + _repo + "/Token";     // the server's root-scoped endpoint
            yield return _base + "/v2/Repositories/" + _repo + "/Token";
        }
        yield return _base + "/v1/Repositories/" + _repo + "/Token";
    }

    private async Task<string> GetTokenAsync(string? stale, CancellationToken ct)
    {
        var info = _tokenInfo;
        // A token counts as usable until 60 s before it expires. Passing the token that just got a
        // 401 as stale forces a renewal even inside that window.
        if (info != null && info.Token != stale && DateTime.UtcNow < info.ExpiresUtc.AddSeconds(-60))
            return info.Token;
        await _tokenLock.WaitAsync(ct);
        try
        {
            info = _tokenInfo;
            // Checked again under the lock so concurrent callers that all saw an old token cause
            // only one sign-in.
            if (info != null && info.Token != stale && DateTime.UtcNow < info.ExpiresUtc.AddSeconds(-60))
                return info.Token;      // another worker renewed already
            return await RequestTokenAsync(ct, ApiTimeout);
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private async Task<string> RequestTokenAsync(CancellationToken ct, TimeSpan timeout)
    {
        // Once an endpoint has issued a token, renewals go only to that endpoint and the other
        // candidates are never tried again.
        var urls = _tokenUrl != null ? new List<string> { _tokenUrl } : TokenUrls().ToList();
        var tried = new List<string>();
        foreach (var url in urls)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["grant_type"] = "password",
                    ["username"] = _api.Username,
                    ["password"] = _password,
                }),
            };
            req.Headers.Accept.ParseAdd("application/json");
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout);
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, cts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new SourceException(ErrorKind.Timeout, $"sign-in: no response from {url} within {timeout.TotalSeconds:0}s");
            }
            catch (HttpRequestException ex)
            {
                throw new SourceException(ErrorKind.Unreachable, $"sign-in: cannot reach {url}: {ex.Message}", null, ex);
            }
            using (resp)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                int status = (int)resp.StatusCode;
                // 404 and 405 mean this is not the token endpoint, so the next candidate is tried.
                // A 429 or 5xx stops the search at once as Transient.
                if (status is 404 or 405)
                {
                    tried.Add($"{url} (HTTP {status})");    // wrong endpoint, try the next one
                    continue;
                }
                if (status is 429 or 500 or 502 or 503 or 504)
                    throw new SourceException(ErrorKind.Transient, $"sign-in: HTTP {status} {Short(body)}", status);
                if (!resp.IsSuccessStatusCode)
                    throw new SourceException(ErrorKind.SignIn, $"sign-in failed at {url}: HTTP {status} {Short(body)}", status);
                string? token;
                int expiresIn;
                try
                {
                    using var json = JsonDocument.Parse(body);
                    token = Str(json.RootElement, "access_token");
                    // A missing or non-integer expires_in is taken as 900 s.
                    expiresIn = Int(json.RootElement, "expires_in") ?? 900;
                }
                catch (JsonException)
                {
                    tried.Add($"{url} (HTTP {status}, not JSON)");
                    continue;
                }
                if (string.IsNullOrEmpty(token))
                {
                    tried.Add(url + " (no access_token)");
                    continue;
                }
                // The lifetime is raised to at least 120 s, so with the 60 s renewal margin a
                // token is used for at least 60 s. For example, expires_in 900 gets renewed after
                // 840 s, and expires_in 30 is stored as 120 and renewed after 60 s.
                _tokenInfo = new TokenInfo(token, DateTime.UtcNow.AddSeconds(Math.Max(120, expiresIn)));
                _tokenUrl = url;
                Log.Debug($"Signed in at {url} (token valid {expiresIn}s).");
                return token;
            }
        }
        throw new SourceException(ErrorKind.SignIn, "No sign-in endpoint answered: " + string.Join("; ", tried) + ". Check Api.BaseUrl or set Api.TokenPath.");
    }

    // ---------- raw HTTP ----------

    /// <summary>
    /// One request through the shared outage handling: creates the request with a fresh token,
    /// retries a 401 once after renewing the token, and on an outage (network error, timeout, 429,
    /// 5xx) waits until the server answers again instead of using up the caller's retries.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, TimeSpan timeout, HttpCompletionOption option, CancellationToken ct, bool auth = true)
    {
        while (true)
        {
            if (_outageGaveUp != null)
                throw GaveUp();
            string? token = auth ? await GetTokenAsync(null, ct) : null;
            HttpResponseMessage resp;
            try
            {
                // A new message for every attempt, because an HttpRequestMessage cannot be sent
                // twice.
                using var req = make();
                if (auth)
                    req.Headers.Authorization = new("Bearer", token);
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeout);
                resp = await _http.SendAsync(req, option, cts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                ErrorKind kind = timeout >= OutageWait ? ErrorKind.Transient : ErrorKind.Timeout;
                // A request timeout at least as long as the outage window counts as a server
                // error. It gets no quick probe and goes straight to the shared outage wait, and
                // it fails as Transient rather than Timeout.
                var trouble = timeout >= OutageWait ? Trouble.ServerError : Trouble.Timeout;   // a wait that long means the whole outage window is out: no second probe
                if (!await WaitForServerAsync($"no response within {timeout.TotalSeconds:0}s", trouble, ct))
                    throw new SourceException(kind, $"request timed out after {timeout.TotalSeconds:0}s");
                continue;
            }
            catch (HttpRequestException ex)
            {
                if (!await WaitForServerAsync("not reachable: " + ex.Message, Trouble.Network, ct))
                    throw new SourceException(ErrorKind.Unreachable, $"cannot reach {_base}: {ex.Message}", null, ex);
                continue;
            }
            int status = (int)resp.StatusCode;
            // Any request whose timeout is exactly 30 s skips this 401 renewal and hands the 401
            // straight back. That includes the task cancel in TryCancelTaskAsync, not just the
            // probe.
            if (auth && status == 401 && !timeout.Equals(TimeSpan.FromSeconds(30)))   // in quick-probe mode the caller renews a stale probe token itself (see ProbeOnceAsync)
            {
                resp.Dispose();
                await GetTokenAsync(token, ct);   // expired despite the early renewal window: renew once
                using var req2 = make();
                req2.Headers.Authorization = new("Bearer", await GetTokenAsync(null, ct));
                using var cts2 = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts2.CancelAfter(timeout);
                resp = await _http.SendAsync(req2, option, cts2.Token);
                status = (int)resp.StatusCode;
            }
            // A 429 or 5xx is sent again only when WaitForServerAsync returns true. If it returns
            // false (no outage window, or a 429 from a server that answers the quick probe), the
            // response goes back to the caller for EnsureOkAsync to classify.
            if (status is not (429 or 500 or 502 or 503 or 504) || !await WaitForServerAsync($"HTTP {status}", status is 429 ? Trouble.Timeout : Trouble.ServerError, ct))
                return resp;   // the caller classifies the rest
            resp.Dispose();
        }
    }

    /// <summary>
    /// Waits for the Laserfiche server to answer again.  Returns true when it came back (the caller
    /// repeats its request once), false when the server is hopeless right away (Api.OutageWaitMinutes
    /// is 0) or when a timed-out request meets a server that answers the quick probe: then a timeout
    /// keeps its case-specific error and an answer with an error status is handed back to the caller
    /// as usual.  Every worker shares the same probe task, so there is one wait per outage instead of
    /// one per worker; the probe does not take the shared token cache lock, so it keeps working while
    /// the downloads hold their connections.
    /// </summary>
    /// <param name="trouble">What to learn from this failure: a network error or a timeout earns one quick probe first (after a network error an answering server means the request is sent again, after a timeout it means the server is merely slow and the timeout stands), a server error waits for the outage window without a quick probe.</param>
    private async Task<bool> WaitForServerAsync(string why, Trouble trouble, CancellationToken ct)
    {
        // Zero or less means no waiting at all: the caller fails at once with its own error.
        if (_api.OutageWaitMinutes <= 0)
            return false;
        if (_outageGaveUp != null)
            throw GaveUp();
        if (trouble != Trouble.ServerError && await QuickProbeAsync(ct))
        {
            if (trouble == Trouble.Network)
                Log.Debug($"Laserfiche answered a probe right after an error ({why}); the request is sent once more.");
            // After a timeout, a server that answers the probe is only slow. Returning false lets
            // the caller throw its own timeout error instead of sending the request again.
            return trouble == Trouble.Network;
        }
        while (true)
        {
            if (_outageGaveUp != null)
                throw GaveUp();
            Task probe;
            lock (_outageGate)
            {
                // Only one long probe runs at a time. It runs under the cancellation token of
                // whichever worker started it, which is why other workers can see an
                // OperationCanceledException that is not their own.
                if (_outageProbe == null || _outageProbe.IsCompleted)
                {
                    Log.Warn($"Laserfiche is not answering ({why}). Pausing all workers and probing the server every 15-60 s for up to {OutageWaitText}; document retries are not used up meanwhile.");
                    _outageProbe = ProbeUntilBackAsync(ct);
                }
                probe = _outageProbe;
            }
            try
            {
                // A probe that gives up or hits a sign-in failure throws here in every waiting
                // worker. WaitAsync(ct) cancels only this worker's wait, never the shared probe.
                await probe.WaitAsync(ct);
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                continue;   // an abandoned wait from a finished export, not our own cancellation: read the current probe instead
            }
        }
    }

    private SourceException GaveUp() => new(ErrorKind.Transient, _outageGaveUp ?? "Laserfiche is not answering") { Outage = true };

    /// <summary>
    /// Probes until the server answers or Api.OutageWaitMinutes is over; on timeout it records a
    /// message that GaveUp hands to every later request, so an outage does not mean the whole
    /// remaining queue times out one document after the other.
    /// </summary>
    private async Task ProbeUntilBackAsync(CancellationToken ct)
    {
        // The deadline is fixed when the probe starts. Workers that join later do not extend it.
        DateTime deadline = DateTime.UtcNow + OutageWait;
        TimeSpan delay = TimeSpan.FromSeconds(2), step = TimeSpan.FromSeconds(15);
        static TimeSpan Earlier(TimeSpan a, TimeSpan b) => a < b ? a : b;
        while (true)
        {
            TimeSpan left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                // This is set before the throw, so every request that starts later stops at once
                // through GaveUp. Nothing in this class clears it again.
                _outageGaveUp = $"Laserfiche did not answer for {OutageWaitText} (Api.OutageWaitMinutes). Stopping with the progress saved; run again when the server is back and the work continues where it stopped.";
                throw GaveUp();
            }
            await Task.Delay(Earlier(delay, left), ct);
            if (await ProbeOnceAsync(ct))
            {
                Log.Ok("Laserfiche is answering again. Resuming.");
                return;
            }
            delay = delay < step ? step : delay < TimeSpan.FromSeconds(60) ? delay + step : delay;
        }
    }

    /// <summary>The shared settle probe: one short request; concurrent requests share the same probe task.</summary>
    private async Task<bool> QuickProbeAsync(CancellationToken ct)
    {
        while (true)
        {
            Task<bool> probe;
            lock (_outageGate)
            {
                if (_quickProbe == null || _quickProbe.IsCompleted)
                    _quickProbe = ProbeOnceAsync(ct);
                probe = _quickProbe;
            }
            try
            {
                return await probe.WaitAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                continue;   // stale wait, see WaitForServerAsync
            }
        }
    }

    /// <summary>One quick request against the repository root; true when the server answers at all (even 404/401), false on a network error, timeout, 429 or 5xx.  Uses its own token renewal without the shared token lock, so it works while the regular workers wait for the outage window.  A sign-in failure survives it as SourceException(SignIn): a wrong password is not an outage, and would not heal within the wait window anyway.</summary>
    private async Task<bool> ProbeOnceAsync(CancellationToken ct)
    {
        TimeSpan quick = TimeSpan.FromSeconds(30);
        try
        {
            // The cached token is used without checking its expiry and without _tokenLock. A stale
            // one shows up as a 401 below and is renewed once.
            string token = _tokenInfo?.Token ?? await RequestTokenAsync(ct, quick);
            int status = await ProbeRequestAsync(token, quick, ct);
            if (status == 401)
            {
                _tokenInfo = null;      // the cached token was stale: renew once, with the short probe time instead of the full request timeout
                token = await RequestTokenAsync(ct, quick);
                status = await ProbeRequestAsync(token, quick, ct);
            }
            // Any status below 500 other than 429 counts as the server being back, including 401,
            // 403 and 404. A 401 that survives the renewal still counts as back.
            return status < 500 && status != 429;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (SourceException ex) when (ex.Kind == ErrorKind.SignIn)
        {
            // A sign-in rejection is passed on rather than read as "still down". From
            // ProbeUntilBackAsync it reaches every waiting worker.
            throw;
        }
        catch (Exception)
        {
            return false;           // network error, timeout or sign-in server error: the outage is presumably not over yet
        }
    }

    private async Task<int> ProbeRequestAsync(string token, TimeSpan timeout, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{ApiRoot}/Entries/{_cfg.RootEntryId}");
        req.Headers.Accept.ParseAdd("application/json");
        req.Headers.Authorization = new("Bearer", token);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
        return (int)resp.StatusCode;
    }

    private HttpRequestMessage JsonGet(string url)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Accept.ParseAdd("application/json");
        // For example, a page size of 0 is sent as 10, and 10000 is sent as 5000.
        req.Headers.TryAddWithoutValidation("Prefer", $"maxpagesize={Math.Clamp(_api.PageSize, 10, 5000)}");
        return req;
    }

    private static HttpRequestMessage JsonPost(string url, string body)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        req.Headers.Accept.ParseAdd("application/json");
        return req;
    }

    private async Task<JsonDocument> GetJsonAsync(string url, string what, CancellationToken ct)
    {
        using var resp = await SendAsync(() => JsonGet(url), ApiTimeout, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, what, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            return JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            // Transient rather than Permanent, because such a page is usually a passing
            // interception rather than the real answer.
            throw new SourceException(ErrorKind.Transient, $"{what}: the answer was not JSON (a proxy or sign-on page?): {Short(body)}");
        }
    }

    private static async Task EnsureOkAsync(HttpResponseMessage resp, string what, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode)
            return;
        string body = "";
        try { body = await resp.Content.ReadAsStringAsync(ct); } catch { /* keep the status code */ }
        throw Classify((int)resp.StatusCode, body, what);
    }

    /// <summary>Every HTTP error from the Laserfiche server goes through the shared rules (SourceException.FromRules): the status code decides, never the English server text inside the answer.</summary>
    private static SourceException Classify(int status, string body, string what)
    {
        // Status 0 means no HTTP answer stands behind the error, so no "HTTP n" prefix is shown.
        string prefix = status > 0 ? $"HTTP {status} " : "";
        return SourceException.FromRules(status, $"{what}: {prefix}{Short(body)}".TrimEnd(), body);
    }

    private static string Short(string s)
    {
        s = s.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // At most 300 characters plus "...", on one line.
        return s.Length <= 300 ? s : s[..300] + "...";
    }

    private string Absolute(string url)
    {
        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
            return url;
        // A link without a leading slash resolves under the repository root after leading dots and
        // slashes are stripped: "./x" and "../x" both become ApiRoot + "/x". A link with a leading
        // slash resolves against the host of Api.BaseUrl.
        if (!url.StartsWith('/'))
            return ApiRoot + "/" + url.TrimStart('.', '/');
        return new Uri(_baseUri, url).ToString();
    }

    /// <summary>
    /// Only host and scheme are compared; the port is not.
    /// </summary>
    private bool SameOrigin(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Host.Equals(_baseUri.Host, StringComparison.OrdinalIgnoreCase)
        && u.Scheme.Equals(_baseUri.Scheme, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Follows a paging link chain (@odata.nextLink); stops when the callback returns false.
    /// Safety stops: a link that repeats itself loops forever otherwise, and a link to another
    /// host would carry the token along for the request.
    /// </summary>
    private Task ForEachPageAsync(string first, string what, Func<JsonElement, bool> onPage, CancellationToken ct)
        => ForEachPageAsync(first, what, (root, _) => Task.FromResult(onPage(root)), ct);

    private async Task ForEachPageAsync(string first, string what, Func<JsonElement, CancellationToken, Task<bool>> onPage, CancellationToken ct)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal);
        string? url = first;
        int pages = 0;
        while (url != null)
        {
            // Links are compared ordinally, so the same link in a different case or encoding
            // counts as new. The 100,000 page cap below ends those loops.
            if (!visited.Add(url))
                throw new SourceException(ErrorKind.Permanent, $"{what}: the server's paging link repeats itself ({Short(url)})");
            if (++pages > 100000)
                throw new SourceException(ErrorKind.Permanent, $"{what}: more than 100,000 pages; giving up");
            if (!SameOrigin(url))
                throw new SourceException(ErrorKind.Permanent, $"{what}: the paging link points to another server ({Short(url)}); refusing to send the sign-in token there");
            using var doc = await GetJsonAsync(url, what, ct);
            if (!await onPage(doc.RootElement, ct))
                break;
            // A relative nextLink is resolved with Absolute before the same-origin check on the
            // next pass.
            url = NextLink(doc.RootElement);
        }
    }

    private string? NextLink(JsonElement root)
    {
        string? next = Str(root, "@odata.nextLink");
        return string.IsNullOrEmpty(next) ? null : Absolute(next);
    }

    // ---------- ISource ----------

    public async Task<LfEntry> GetEntryAsync(int id, CancellationToken ct)
    {
        using var doc = await GetJsonAsync($"{ApiRoot}/Entries/{id}", $"entry {id}", ct);
        return ParseEntry(doc.RootElement);
    }

    public async Task<string> GetEntryRawAsync(int id, CancellationToken ct)
    {
        using var resp = await SendAsync(() => JsonGet($"{ApiRoot}/Entries/{id}"), ApiTimeout, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, $"entry {id}", ct);
        return await resp.Content.ReadAsStringAsync(ct);
    }

    public async Task<List<LfEntry>> ListChildrenAsync(int folderId, CancellationToken ct)
    {
        var result = new List<LfEntry>();
        // Collects every page in one list. For large folders, ListChildrenPagedAsync avoids
        // holding them all.
        await ListChildrenPagedAsync(folderId, (page, _) =>
        {
            result.AddRange(page);
            return Task.CompletedTask;
        }, ct);
        return result;
    }

    /// <summary>children of a folder, one page at a time (maxpagesize per request), so a million items in one folder never sit in memory as one list.</summary>
    public async Task ListChildrenPagedAsync(int folderId, Func<IReadOnlyList<LfEntry>, CancellationToken, Task> onPage, CancellationToken ct)
    {
        string first = _v2
            ? $"{ApiRoot}/Entries/{folderId}/Folder/Children"
            : $"{ApiRoot}/Entries/{folderId}/Laserfiche.Repository.Folder/children";
        int skipped = 0;
        await ForEachPageAsync(first, $"list folder {folderId}", async (root, token) =>
        {
            var page = new List<LfEntry>();
            if (TryProp(root, "value", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var o in arr.EnumerateArray())
                {
                    LfEntry e = ParseEntry(o);
                    // Id is 0 when the id is missing, not a number or outside the Int32 range.
                    if (e.Id > 0)
                        page.Add(e);
                    else
                        skipped++;   // an entry without an id cannot be processed: skip it visibly instead of handing a fake id 0 to the rest of the run
                }
            // Pages without usable entries do not reach the callback.
            if (page.Count > 0)
                await onPage(page, token);
            return true;
        }, ct);
        // Reported once, after all pages are read.
        if (skipped > 0)
            Log.Warn($"list folder {folderId}: {skipped} entry(ies) had no usable id and were skipped (see probe output).");
    }

    public async Task<EntryMetadata> GetMetadataAsync(int id, CancellationToken ct)
    {
        var md = new EntryMetadata { Id = id };
        await ForEachPageAsync(_v2 ? $"{ApiRoot}/Entries/{id}/Fields" : $"{ApiRoot}/Entries/{id}/fields", $"fields of {id}", root =>
        {
            if (TryProp(root, "value", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var f in arr.EnumerateArray())
                {
                    string? name = Str(f, "name") ?? Str(f, "fieldName");   // some answers carry the field name as fieldName
                    if (string.IsNullOrEmpty(name))
                        continue;
                    var values = new List<string>();
                    if (TryProp(f, "values", out var vals))
                        AddValue(values, vals);
                    else if (TryProp(f, "value", out var v))
                        AddValue(values, v);
                    // A later field with the same name, also on a later page, replaces the earlier
                    // values.
                    md.Fields[name] = values;   // kept even when empty, so the field still shows up
                }
            return true;
        }, ct);
        try
        {
            // Only the tags request treats NotFound as "no tags". A NotFound on the fields request
            // above still fails the whole call.
            await ForEachPageAsync(_v2 ? $"{ApiRoot}/Entries/{id}/Tags" : $"{ApiRoot}/Entries/{id}/tags", $"tags of {id}", root =>
            {
                if (TryProp(root, "value", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    foreach (var t in arr.EnumerateArray())
                    {
                        string? name = Str(t, "name") ?? Str(t, "displayName");
                        if (!string.IsNullOrEmpty(name))
                            md.Tags.Add(name);
                    }
                return true;
            }, ct);
        }
        catch (SourceException ex) when (ex.Kind == ErrorKind.NotFound)
        {
            // entry without the tags sub-resource: no tags
        }
        return md;
    }

    private static void AddValue(List<string> values, JsonElement v)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.String:
                values.Add(v.GetString() ?? "");
                break;
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers and booleans keep their JSON text, so 1.50 stays "1.50" and true becomes
                // "true". Null values add nothing.
                values.Add(v.GetRawText());
                break;
            case JsonValueKind.Array:
                foreach (var e in v.EnumerateArray())
                    AddValue(values, e);
                break;
            case JsonValueKind.Object:
                // Without a "value" property only the first property of the object is taken,
                // because of the break.
                if (TryProp(v, "value", out var inner))   // typed values ({ value: ..., component: ... })
                    AddValue(values, inner);
                else
                    foreach (var prop in v.EnumerateObject())
                    {
                        AddValue(values, prop.Value);
                        break;
                    }
                break;
        }
    }

    public async Task ExportAsync(LfEntry entry, ExportPart part, bool useAsync, Stream dest, CancellationToken ct, string? imageFormat = null)
    {
        // v1 can deliver only the electronic document.
        if (!_v2)
        {
            if (part != ExportPart.Edoc)
                throw new SourceException(ErrorKind.Permanent, $"export {entry.Id}: page export needs API v2 (set Api.Version to v2)");
            // v1 edoc requests always carry the token, even after a redirect.
            await DownloadAsync($"{ApiRoot}/Entries/{entry.Id}/Laserfiche.Repository.Document/edoc", dest, true, $"export {entry.Id}", entry.EdocSize == 0, ct);
            return;
        }
        // POST /Export (answers with a link) or POST /ExportAsync (answers with a task id)
        string body = ExportBody(part, imageFormat ?? _cfg.ImageFormat);
        string link = useAsync ? await ExportViaTaskAsync(entry.Id, body, ct) : await ExportSimpleAsync(entry.Id, body, ct);
        string url = Absolute(link);
        // An unknown EdocSize (null) does not count as expected empty, so a 0-byte download is
        // retried.
        bool expectEmpty = part == ExportPart.Edoc ? entry.EdocSize == 0 : entry.PageCount == 0;
        // The token is sent only when the link has the same host and scheme as the server. A link
        // elsewhere is fetched without an Authorization header.
        await DownloadAsync(url, dest, SameOrigin(url), $"download {entry.Id}", expectEmpty, ct);
    }

    private string ExportBody(ExportPart part, string imageFormat)
    {
        var body = new Dictionary<string, object?>();
        if (part == ExportPart.Edoc)
        {
            body["part"] = "Edoc";
        }
        else
        {
            body["part"] = "Image";
            body["imageOptions"] = new Dictionary<string, object?>
            {
                ["format"] = imageFormat.Equals("TIFF", StringComparison.OrdinalIgnoreCase) ? "MultiPageTIFF" : "PDF",
                ["includeAnnotations"] = _cfg.IncludeAnnotations,
            };
        }
        return JsonSerializer.Serialize(body);
    }

    /// <summary>POST /Entries/{id}/Export; the answer carries a link to the generated file.</summary>
    private async Task<string> ExportSimpleAsync(int id, string body, CancellationToken ct)
    {
        using var resp = await SendAsync(() => JsonPost($"{ApiRoot}/Entries/{id}/Export", body), ApiTimeout, HttpCompletionOption.ResponseContentRead, ct);
        await EnsureOkAsync(resp, $"export {id}", ct);
        string answer = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(answer);
            return Str(doc.RootElement, "value")   // documented: {"value": "http://..."}
                ?? FindUri(doc.RootElement)
                ?? throw new SourceException(ErrorKind.Permanent, $"export {id}: no download link in the answer: {Short(answer)}");
        }
        catch (JsonException)
        {
            throw new SourceException(ErrorKind.Permanent, $"export {id}: the answer was not JSON: {Short(answer)}");
        }
    }

    /// <summary>POST /Entries/{id}/ExportAsync answers with a task id; the task is polled until it points at the finished file, for at most Api.AsyncTimeoutMinutes.</summary>
    private async Task<string> ExportViaTaskAsync(int id, string body, CancellationToken ct)
    {
        string taskId;
        using (var resp = await SendAsync(() => JsonPost($"{ApiRoot}/Entries/{id}/ExportAsync", body), ApiTimeout, HttpCompletionOption.ResponseContentRead, ct))
        {
            await EnsureOkAsync(resp, $"start background export {id}", ct);
            string answer = await resp.Content.ReadAsStringAsync(ct);
            try
            {
                using var doc = JsonDocument.Parse(answer);
                taskId = Str(doc.RootElement, "taskId") ?? Str(doc.RootElement, "id")
                    ?? throw new SourceException(ErrorKind.Permanent, $"background export {id}: no task id in the answer: {Short(answer)}");
            }
            catch (JsonException)
            {
                throw new SourceException(ErrorKind.Transient, $"background export {id}: the answer was not JSON: {Short(answer)}");
            }
        }
        // The deadline is at least one minute, even when Api.AsyncTimeoutMinutes is 0 or negative.
        DateTime deadline = DateTime.UtcNow.AddMinutes(Math.Max(1, _api.AsyncTimeoutMinutes));
        TimeSpan pollDelay = TimeSpan.FromSeconds(2);
        int missedTask = 0;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(pollDelay, ct);
            // Poll delays run 2, 3, 4 and 5 s, then stay at 5 s.
            if (pollDelay < TimeSpan.FromSeconds(5))
                pollDelay += TimeSpan.FromSeconds(1);   // back off: the delay grows from 2 s to 5 s
            JsonDocument doc;
            try
            {
                doc = await GetJsonAsync($"{ApiRoot}/Tasks?taskIds={Uri.EscapeDataString(taskId)}", $"task {taskId}", ct);
            }
            catch (SourceException ex) when (ex.Kind == ErrorKind.NotFound)
            {
                // Reported as Transient so the retry starts a new export instead of polling a task
                // the server has dropped.
                throw new SourceException(ErrorKind.Transient, $"background export {id}: the server no longer knows task {taskId}; the export will be requested again", ex.HttpStatus);
            }
            using (doc)
            {
                JsonElement task = doc.RootElement;
                if (TryProp(task, "value", out var list) && list.ValueKind == JsonValueKind.Array)
                {
                    JsonElement? mine = null;
                    foreach (var o in list.EnumerateArray())
                        if (string.Equals(Str(o, "id") ?? Str(o, "taskId"), taskId, StringComparison.OrdinalIgnoreCase))
                        {
                            mine = o;
                            break;
                        }
                    // A single task in the answer is taken as ours even when its id does not
                    // match.
                    if (mine == null && list.GetArrayLength() == 1)
                        mine = list[0];
                    if (mine == null)
                    {
                        // This counts all polls so far that did not list the task, not consecutive
                        // ones. The fifth such poll gives up and the whole export is requested
                        // again.
                        if (++missedTask >= 5)
                            throw new SourceException(ErrorKind.Transient, $"background export {id}: the server stopped reporting task {taskId}; the export will be requested again");
                        continue;
                    }
                    task = mine.Value;
                }
                // A missing or unknown status keeps polling until the deadline.
                string status = (Str(task, "status") ?? "").ToLowerInvariant();
                switch (status)
                {
                    case "completed" or "complete" or "succeeded" or "success":
                    {
                        string? link = TryProp(task, "result", out var result) ? FindUri(result) : null;
                        link ??= FindUri(task);
                        return link ?? throw new SourceException(ErrorKind.Permanent, $"background export {id}: finished without a download link");
                    }
                    case "failed" or "cancelled" or "canceled" or "error":
                        // Status 0 leaves the "HTTP n" prefix out of the message. The body is the
                        // task's errors element, or the status word when it has none.
                        throw Classify(0, TryProp(task, "errors", out var err) ? err.GetRawText() : status, $"background export {id} {status}");
                }
            }
        }
        // the server keeps running tasks whose client gave up; cancel it so a worker pool that stopped waiting still frees the server + repository
        await TryCancelTaskAsync(taskId, ct);
        throw new SourceException(ErrorKind.Timeout, $"background export {id}: not finished after {_api.AsyncTimeoutMinutes} min (the server task was cancelled; raise Api.AsyncTimeoutMinutes for very large documents)");
    }

    /// <summary>Asks the server to cancel its own task (DELETE /Tasks/{id}) once the client stopped waiting; errors are ignored.</summary>
    private async Task TryCancelTaskAsync(string taskId, CancellationToken ct)
    {
        try
        {
            // This request still goes through the shared outage handling, so it can wait out an
            // outage. Its 30 s timeout also means a 401 is not renewed.
            using var _ = await SendAsync(() => new HttpRequestMessage(HttpMethod.Delete, ApiRoot + "/Tasks/" + Uri.EscapeDataString(taskId)), TimeSpan.FromSeconds(30), HttpCompletionOption.ResponseContentRead, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // best-effort cancel: not worth a warning
        }
    }

    private async Task DownloadAsync(string url, Stream dest, bool auth, string what, bool expectEmpty, CancellationToken ct)
    {
        using var resp = await SendAsync(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.AcceptEncoding.ParseAdd("identity");   // uncompressed, so the received byte count matches the announced length
            return req;
        }, ApiTimeout, HttpCompletionOption.ResponseHeadersRead, ct, auth);
        int code = (int)resp.StatusCode;
        // These are checked before EnsureOkAsync so that an expired or missing link is always
        // Transient, whatever the shared rules would say.
        if (code is 403 or 404 or 410)   // the download link died: ask for it again
        {
            string b = "";
            try { b = await resp.Content.ReadAsStringAsync(ct); } catch { /* ignore */ }
            throw new SourceException(ErrorKind.Transient, $"{what}: the download link answered HTTP {code} ({Short(b)}); the export will be requested again", code);
        }
        await EnsureOkAsync(resp, what, ct);
        string ctype = resp.Content.Headers.ContentType?.MediaType ?? "";
        // A success status with an HTML, XHTML or JSON body is not the document. Keeping it would
        // save a proxy or error page as the file.
        if (ctype.Equals("text/html", StringComparison.OrdinalIgnoreCase)
            || ctype.EndsWith("json", StringComparison.OrdinalIgnoreCase)
            || ctype.EndsWith("xhtml+xml", StringComparison.OrdinalIgnoreCase))
        {
            string b = "";
            try { b = await resp.Content.ReadAsStringAsync(ct); } catch { /* ignore */ }
            throw new SourceException(ErrorKind.Transient, $"{what}: the server answered with {ctype} instead of the document (a proxy or sign-on page?): {Short(b)}");
        }
        long? expected = resp.Content.Headers.ContentLength;

        // Size-proportional ceiling for the whole download plus a per-read idle ceiling: a reader that stops reading holds the shared handler until pooled-connection expiry (MaxConnectionsPerServer is derived from the configured parallelism), and a fixed total ceiling would cut off a huge document that is finishing fine.
        TimeSpan minimum = TimeSpan.FromMinutes(Math.Max(1, _api.DownloadTimeoutMinutes));
        DateTime started = DateTime.UtcNow;
        TimeSpan idle = TimeSpan.FromMinutes(Math.Max(1, _api.InactivityTimeoutMinutes));
        var buffer = ArrayPool<byte>.Shared.Rent(1 << 20);
        long got = 0;
        try
        {
            using var src = await resp.Content.ReadAsStreamAsync(ct);
            while (true)
            {
                // A fresh idle timer for every read, so only a gap of Api.InactivityTimeoutMinutes
                // with no data interrupts the download.
                using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
                read.CancelAfter(idle);
                int n;
                try
                {
                    n = await src.ReadAsync(buffer, read.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new SourceException(ErrorKind.Transient, $"{what}: no data for {idle.TotalMinutes:0} min after {got:N0} bytes; interrupted");
                }
                if (n == 0)
                    break;
                await dest.WriteAsync(buffer.AsMemory(0, n), ct);
                got += n;
                // The allowance grows with the larger of the announced length and the bytes read
                // so far. With a 30 min minimum, a 1 GiB file gets 30 min (1024 s is less), and a
                // 5 GiB file gets 5120 s, about 85 min. It is checked only after a read returns; a
                // stalled read is ended by the idle timer instead.
                TimeSpan allowance = DownloadAllowance(minimum, Math.Max(expected ?? 0, got));
                if (DateTime.UtcNow - started > allowance)
                    throw new SourceException(ErrorKind.Timeout, $"{what}: not finished within {allowance.TotalMinutes:0} min ({got:N0} of {(expected.HasValue ? expected.Value.ToString("N0", CultureInfo.InvariantCulture) : "an unknown number of")} bytes)");
            }
        }
        catch (LocalIOException)
        {
            throw;   // the local destination file failed: the run stops, the source stays intact and a retry would not help
        }
        catch (IOException ex)
        {
            throw new SourceException(ErrorKind.Transient, $"{what}: interrupted: {ex.Message}", null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new SourceException(ErrorKind.Transient, $"{what}: interrupted: {ex.Message}", null, ex);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
        // Only checked when the server sent a Content-Length. Without one, any byte count is
        // accepted.
        if (expected != null && got != expected.Value)
            throw new SourceException(ErrorKind.Transient, $"{what}: received {got:N0} of {expected.Value:N0} bytes");
        // A 0-byte answer where content was expected is treated as transient: the export is requested again instead of keeping an empty file
        if (got == 0 && !expectEmpty)
            throw new SourceException(ErrorKind.Transient, $"{what}: the server sent an empty file for a document that has content; the export will be requested again");
    }

    /// <summary>
    /// Total time allowed for a download: at least the minimum, and one second per MiB for larger files, so a healthy large download keeps going while one that stops being read still ends and frees the connection.
    /// </summary>
    private static TimeSpan DownloadAllowance(TimeSpan minimum, long bytes)
    {
        double allowedSeconds = Math.Max(minimum.TotalSeconds, bytes / (double)(1L << 20));   // one second per MiB
        return TimeSpan.FromSeconds(allowedSeconds);
    }

    // ---------- JSON helpers ----------

    private static LfEntry ParseEntry(JsonElement el)
    {
        var e = new LfEntry
        {
            Id = Int(el, "id") ?? 0,
            ParentId = Int(el, "parentId") ?? 0,
            Name = Str(el, "name") ?? "",
            Extension = Str(el, "extension"),
            MimeType = Str(el, "mimeType"),
            Template = Str(el, "templateName"),
            Volume = Str(el, "volumeName"),
            Creator = Str(el, "creator"),
            Created = Date(el, "creationTime"),
            Modified = Date(el, "lastModifiedTime"),
            PageCount = Int(el, "pageCount") ?? 0,
            CheckedOut = Bool(el, "isCheckedOut") ?? false,
            TargetId = Int(el, "targetId"),
            EdocSize = Long(el, "electronicDocumentSize") ?? Long(el, "elecDocumentSize"),   // server versions name the same byte count differently
        };
        // Both type fields are searched together in lower case. The order matters: "shortcut" is
        // checked before "document", and "document" before "folder".
        string type = ((Str(el, "entryType") ?? "") + " " + (Str(el, "@odata.type") ?? "")).ToLowerInvariant();
        if (type.Contains("shortcut"))
            e.Kind = EntryKind.Shortcut;
        else if (type.Contains("document"))
            e.Kind = EntryKind.Document;
        else if (type.Contains("folder") || type.Contains("recordseries") || Bool(el, "isContainer") == true)
            e.Kind = EntryKind.Folder;
        else
            e.Kind = EntryKind.Unknown;
        // A positive size marks an electronic document even when isElectronicDocument is missing
        // or false.
        e.HasEdoc = Bool(el, "isElectronicDocument") == true || (e.EdocSize ?? 0) > 0;
        return e;
    }

    /// <summary>Property lookup that ignores the case of the answer's keys ("Value" instead of "value").</summary>
    private static bool TryProp(JsonElement el, string name, out JsonElement value)
    {
        value = default;
        if (el.ValueKind != JsonValueKind.Object)
            return false;
        // An exact match is tried first. The case-insensitive pass then returns the first key that
        // matches.
        if (el.TryGetProperty(name, out value))
            return true;
        foreach (var p in el.EnumerateObject())
            if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                value = p.Value;
                return true;
            }
        return false;
    }

    private static string? Str(JsonElement el, string name) => TryProp(el, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Null for fractions and for numbers outside the Int32 range, not just for missing properties.
    /// </summary>
    private static int? Int(JsonElement el, string name)
        => TryProp(el, name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : null;

    private static long? Long(JsonElement el, string name)
        => TryProp(el, name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long i) ? i : null;

    private static bool? Bool(JsonElement el, string name)
        => TryProp(el, name, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;

    /// <summary>
    /// A date without an offset is read as UTC.
    /// </summary>
    private static DateTimeOffset? Date(JsonElement el, string name)
        => Str(el, name) is { } s && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null;

    /// <summary>Depth-first search for an http(s) string value anywhere in the answer (the download link hides behind unknown property names).</summary>
    private static string? FindUri(JsonElement el)
    {
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                string? s = el.GetString();
                // The prefix test takes both http and https links. The first match in document
                // order wins.
                return s != null && s.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? s : null;
            case JsonValueKind.Object:
                foreach (var p in el.EnumerateObject())
                {
                    string? f = FindUri(p.Value);
                    if (f != null)
                        return f;
                }
                break;
            case JsonValueKind.Array:
                foreach (var e in el.EnumerateArray())
                {
                    string? f = FindUri(e);
                    if (f != null)
                        return f;
                }
                break;
        }
        return null;
    }

    public void Dispose()
    {
        _http.Dispose();
        _tokenLock.Dispose();
    }

    /// <summary>One HTTP wait window to learn from, see WaitForServerAsync.</summary>
    private enum Trouble
    {
        Network,
        Timeout, // a timeout is slowdown, not outage, but worth one quick probe before the long outage wait (a probe not answering in time still ends up in the outage window)
        ServerError,
    }

    private sealed record TokenInfo(string Token, DateTime ExpiresUtc);
}

/*
 * Posts a heartbeat to the session every interval with the lockdown and Meet flags and the
 * violations queued since the last beat. Violations are moved out of the shared list under its
 * lock before posting and put back at the front if the post or the reading of the reply fails, so
 * their order is kept. A flag makes a tick return at once while the previous beat is still
 * running, and the first reply with status ENDED raises OnSessionEnded once.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MeetGuard.Services;

/// <summary>
/// Invia al server, a intervalli regolari, lo stato del lockdown e le violazioni raccolte dall'ultimo
/// battito. Le violazioni non consegnate partono con il battito successivo.
/// </summary>
internal sealed class HeartbeatService : IDisposable
{
    private readonly string _sessionUrl;
    private readonly string _clientVersion;
    private readonly int _intervalMs;
    /// <summary>
    /// A post that exceeds 10 s throws, so its violations are re-queued like any other failure.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly List<object> _pending = new();
    private Timer? _timer;
    private int _beating;
    private int _endRaised;

    public volatile bool LockdownActive;
    public volatile bool MeetConnected;

    /// <summary>Il server ha risposto che la sessione è terminata (sollevato una volta sola).</summary>
    public event Action? OnSessionEnded;

    public HeartbeatService(string apiBaseUrl, string sessionCode, string userToken, string clientVersion, int intervalMs)
    {
        _sessionUrl = $"{apiBaseUrl}/api/sessions/{sessionCode}";
        _clientVersion = clientVersion;
        _intervalMs = intervalMs;
        _http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", userToken);
    }

    public void AddViolation(string type, string detail)
    {
        // The timestamp is the ISO 8601 round-trip form of the time the violation was recorded,
        // not the time it is sent.
        lock (_pending) _pending.Add(new { type, detail, at = DateTime.UtcNow.ToString("o") });
    }

    /// <summary>
    /// Due time 0 fires the first beat at once; calling Start again while the timer exists does
    /// nothing.
    /// </summary>
    public void Start() => _timer ??= new Timer(_ => Beat(), null, 0, _intervalMs);

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private async void Beat()
    {
        // Timer ticks can overlap when a post outlasts the interval; only the caller that swaps 0
        // to 1 goes on.
        if (Interlocked.Exchange(ref _beating, 1) == 1) return;
        List<object> sent;
        lock (_pending) { sent = new List<object>(_pending); _pending.Clear(); }
        try
        {
            var resp = await PostAsync("heartbeat", new
            {
                clientVersion = _clientVersion,
                lockdownActive = LockdownActive,
                meetConnected = MeetConnected,
                violations = sent
            });
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            // The status is trimmed and upper-cased before the ordinal compare, so " ended " also
            // matches; the exchange on _endRaised lets only the first such reply raise the event.
            if (doc.RootElement.TryGetProperty("status", out var st) &&
                string.Equals(st.GetString()?.Trim().ToUpperInvariant(), "ENDED", StringComparison.Ordinal) &&
                Interlocked.Exchange(ref _endRaised, 1) == 0)
            {
                OnSessionEnded?.Invoke();
            }
        }
        catch (Exception)
        {
            // Non consegnate: restano in testa per il prossimo battito.
            lock (_pending) _pending.InsertRange(0, sent);
        }
        finally { Interlocked.Exchange(ref _beating, 0); }
    }

    /// <summary>Comunica al server il motivo della fine; attende al massimo qualche secondo.</summary>
    public void SendSessionEnd(SessionEndReason reason)
    {
        // Task.Run runs the post without the caller's synchronization context, so the blocking
        // wait does not need the calling thread to finish it; after 3 s the wait gives up and
        // errors are ignored.
        try { Task.Run(() => PostAsync("leave", new { reason = reason.ToString() })).Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception) { }
    }

    private Task<HttpResponseMessage> PostAsync(string action, object body) =>
        _http.PostAsync($"{_sessionUrl}/{action}",
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));

    public void Dispose()
    {
        Stop();
        _http.Dispose();
    }
}

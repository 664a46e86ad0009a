using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talrarix.Launcher.Auth;

/// <summary>
/// The account session: signs in to the backend's auth (Supabase) with e-mail and password, keeps
/// the refresh token in the token store, restores a saved session from it, refreshes an expired
/// access token before an authed call and signs out. Failures come back as an
/// <see cref="AuthResult"/>, never as an exception; only the caller's cancellation throws.
/// </summary>
public sealed class AuthService
{
    private readonly BackendConfig config;
    private readonly ITokenStore store;
    private readonly HttpClient http;
    // One refresh at a time: the backend rotates refresh tokens, so a second refresh with the
    // same token would be refused and end the session.
    private readonly SemaphoreSlim refreshing = new(1, 1);
    private SessionTokens? session;

    public AuthService(BackendConfig config, ITokenStore store, HttpClient http)
    {
        this.config = config;
        this.store = store;
        this.http = http;
    }

    public SessionTokens? Session => session;

    public bool IsSignedIn => session != null;

    public Task<AuthResult> SignInAsync(string email, string password, CancellationToken cancel = default)
    {
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password))
            return Task.FromResult(AuthResult.Fail(AuthError.InvalidInput));
        return GrantAsync("password", new JObject { ["email"] = email.Trim(), ["password"] = password }, cancel);
    }

    /// <summary>Signs in again from the refresh token a previous session saved.</summary>
    public async Task<AuthResult> RestoreAsync(CancellationToken cancel = default)
    {
        // Has answers from the marker, so a signed-out start reads and decrypts nothing.
        string? refresh = store.Has() ? store.Load() : null;
        if (string.IsNullOrEmpty(refresh)) return AuthResult.Fail(AuthError.SessionExpired);
        return await GrantAsync("refresh_token", new JObject { ["refresh_token"] = refresh }, cancel);
    }

    public void SignOut()
    {
        session = null;
        store.Clear();
    }

    /// <summary>
    /// The access token for an authed call, refreshed first when it has expired (or is about to);
    /// null without a session.
    /// </summary>
    public async Task<string?> AccessTokenAsync(CancellationToken cancel = default)
    {
        var current = session;
        if (current == null) return null;
        if (current.ExpiresAt > DateTimeOffset.UtcNow.AddSeconds(30)) return current.AccessToken;
        await refreshing.WaitAsync(cancel);
        try
        {
            // Another caller may have refreshed while this one waited.
            if (session is { } s && s.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
                await GrantAsync("refresh_token", new JObject { ["refresh_token"] = s.RefreshToken }, cancel);
            return session?.AccessToken;
        }
        finally { refreshing.Release(); }
    }

    private async Task<AuthResult> GrantAsync(string grant, JObject body, CancellationToken cancel)
    {
        int status;
        string text;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, config.SupabaseUrl.TrimEnd('/') + "/auth/v1/token?grant_type=" + grant)
            {
                Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json")
            };
            req.Headers.Add("apikey", config.PublishableKey);
            using var res = await http.SendAsync(req, cancel);
            status = (int)res.StatusCode;
            text = await res.Content.ReadAsStringAsync(cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
        catch (Exception) { return AuthResult.Fail(AuthError.Network); }

        if (status == 429) return AuthResult.Fail(AuthError.RateLimited);
        if (status >= 500) return AuthResult.Fail(AuthError.Unavailable);
        JObject? doc = null;
        try { doc = JObject.Parse(text); } catch (JsonException) { }
        if (status < 200 || status > 299)
        {
            // Supabase names the reason in error_code, older servers in error.
            string code = (string?)doc?["error_code"] ?? (string?)doc?["error"] ?? "";
            string message = (string?)doc?["msg"] ?? (string?)doc?["error_description"] ?? "";
            if (grant == "refresh_token")
            {
                // A refused refresh ends the session for good: the saved token is of no more use.
                session = null;
                store.Clear();
                return AuthResult.Fail(AuthError.SessionExpired, code);
            }
            if (code == "email_not_confirmed" || message.Contains("not confirmed", StringComparison.OrdinalIgnoreCase))
                return AuthResult.Fail(AuthError.EmailNotConfirmed, code);
            return AuthResult.Fail(AuthError.CredentialsInvalid, code);
        }

        string access = (string?)doc?["access_token"] ?? "", refresh = (string?)doc?["refresh_token"] ?? "";
        if (access.Length == 0 || refresh.Length == 0) return AuthResult.Fail(AuthError.InvalidResponse);
        long? expiresAt = (long?)doc!["expires_at"];
        session = new SessionTokens
        {
            UserId = (string?)doc["user"]?["id"] ?? "",
            AccessToken = access,
            RefreshToken = refresh,
            ExpiresAt = expiresAt is long at ? DateTimeOffset.FromUnixTimeSeconds(at)
                : DateTimeOffset.UtcNow.AddSeconds((long?)doc["expires_in"] ?? 3600)
        };
        store.Save(refresh);
        return AuthResult.Success;
    }
}

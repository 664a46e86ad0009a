namespace Talrarix.Launcher.Auth;

/// <summary>
/// Where the account backend lives and how to authenticate to it. The publishable key is public
/// by design: Supabase puts an anon key in every browser, and authorization is Row Level
/// Security plus the launcher gateway -- which is also why this is injectable, so the wire
/// contract is tested against a fake transport instead of a live account.
/// </summary>
public sealed class BackendConfig
{
    public string SupabaseUrl { get; init; } = "https://accounts-backend.example";
    public string GatewayUrl { get; init; } = "https://gateway.example";
    /// <summary>
    /// These defaults are placeholders; a real deployment sets all three through init.
    /// </summary>
    public string PublishableKey { get; init; } = "YOUR_PUBLISHABLE_KEY";
    /// <summary>
    /// When null, the caller's default transport is used; tests pass a fake handler here.
    /// </summary>
    public HttpMessageHandler Handler { get; init; }
}

/// <summary>Outcome of a login or a display-name change; <see cref="Status"/> carries a status
/// alongside the error when there is one.</summary>
public sealed class AuthResult
{
    /// <summary>
    /// Success is shared, so its Error stays None and its Status stays empty.
    /// </summary>
    public static AuthResult Success { get; } = new();
    public static AuthResult Fail(AuthError e, string status = "") => new() { Error = e, Status = status };
    /// <summary>
    /// Ok depends only on Error; a Fail with AuthError.None would still read as Ok.
    /// </summary>
    public bool Ok => Error == AuthError.None;
    public AuthError Error { get; init; }
    public string Status { get; init; } = "";
}

/// <summary>An account's profile as the backend answers with it.</summary>
public sealed class AccountProfile
{
    public string UserId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string LoginName { get; init; } = "";
    public string Status { get; init; } = "";
    public bool Eligible { get; init; }
    public long Xp { get; init; }
    public string AvatarId { get; init; } = "";
    public string AvatarUrl { get; init; } = "";
    public string FrameId { get; init; } = "";
}

public sealed class SessionTokens
{
    public string UserId { get; init; } = "";
    public string AccessToken { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Overridden so that logging or interpolating the tokens never writes the access or refresh
    /// token.
    /// </summary>
    public override string ToString() => "SessionTokens [REDACTED]";
}

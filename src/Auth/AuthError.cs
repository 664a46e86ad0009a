/*
 * Authentication outcome codes; None, as the first member, is the default value.
 */
namespace Talrarix.Launcher.Auth;

public enum AuthError
{
    None,
    InvalidInput,
    CredentialsInvalid,
    EmailNotConfirmed,
    RateLimited,
    Unavailable,
    Network,
    InvalidResponse,
    AccountNotReady,
    SessionExpired
}

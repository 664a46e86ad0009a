/*
 * Contract for holding one refresh token: check, save, load or clear it.
 */
namespace Talrarix.Launcher.Auth;

public interface ITokenStore
{
    bool Has();
    void Save(string refreshToken);
    string? Load();
    void Clear();
}

namespace Talrarix.Launcher.Auth;

/// <summary>
/// A token store that keeps an empty marker file beside the saved token, so <see cref="Has"/>
/// answers from the marker alone without reading or decrypting the token.
/// </summary>
public abstract class MarkerTokenStore : ITokenStore
{
    protected MarkerTokenStore(string folder) => Folder = folder;

    public string Folder { get; }

    private string MarkerPath => Path.Combine(Folder, "session.marker");

    public bool Has() => File.Exists(MarkerPath);

    public abstract void Save(string refreshToken);

    public abstract string? Load();

    public abstract void Clear();

    /// <summary>Owner-only read and write where the OS has Unix permissions; elsewhere the profile's ACL applies.</summary>
    protected static void Restrict(string path)
    {
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    protected void WriteMarker()
    {
        File.WriteAllBytes(MarkerPath, []);
        Restrict(MarkerPath);
    }

    protected void ClearMarker()
    {
        try { File.Delete(MarkerPath); }
        catch (Exception) { }
    }
}

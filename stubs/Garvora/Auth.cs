// Stand-in for the maker's Garvora.Auth.Session (the account sign-in service, not rebuilt here): signing
// in makes a local session with a random id token, kept in one file so it survives a restart. The
// account API's address comes from the GARVORA_API_BASE setting.
using System.IO;
using System.Security.Cryptography;
using Garvora.Core.Config;

namespace Garvora.Auth.Session;

/// <summary>The account side of the app: the session and the sign-in gateway.</summary>
public sealed class GarvoraAuth
{
    public GarvoraAuth(string sessionFile)
    {
        Sessions = new SessionStore(sessionFile);
        Gateway = new AuthGateway(Sessions);
    }

    public SessionStore Sessions { get; }
    public AuthGateway Gateway { get; }
}

public sealed class SessionStore(string file)
{
    private string? _token;

    internal string File => file;
    internal string? Token { set => _token = value; }

    /// <summary>Reads the saved session, if any.</summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        _token = System.IO.File.Exists(file) ? (await System.IO.File.ReadAllTextAsync(file, ct)).Trim() : null;
        if (string.IsNullOrEmpty(_token)) _token = null;
    }

    public Task<bool> IsSignedInAsync(CancellationToken ct = default) => Task.FromResult(_token != null);

    public Task<string?> CurrentIdTokenAsync(CancellationToken ct = default) => Task.FromResult(_token);

    /// <summary>The account API's base address, from <c>GARVORA_API_BASE</c>.</summary>
    public Task<BrandInfo> BrandAsync(CancellationToken ct = default)
    {
        string? apiBase = Environment.GetEnvironmentVariable("GARVORA_API_BASE");
        return string.IsNullOrWhiteSpace(apiBase)
            ? Task.FromException<BrandInfo>(new InvalidOperationException("GARVORA_API_BASE is not set"))
            : Task.FromResult(new BrandInfo(apiBase));
    }
}

public sealed class AuthGateway(SessionStore sessions)
{
    /// <summary>Starts a session with a new id token and saves it.</summary>
    public async Task SignInAsync(CancellationToken ct = default)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(sessions.File))!);
        await File.WriteAllTextAsync(sessions.File, token, ct);
        sessions.Token = token;
    }

    /// <summary>Ends the session and forgets it.</summary>
    public Task SignOutAsync(CancellationToken ct = default)
    {
        File.Delete(sessions.File);
        sessions.Token = null;
        return Task.CompletedTask;
    }
}

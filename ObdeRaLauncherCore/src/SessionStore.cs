using System.Text.Json;

namespace ObdeRa.Launcher.Core;

/// <summary>The signed-in session, kept in the data folder between runs.</summary>
public sealed class SessionStore(string dataDir)
{
    private string FilePath => Path.Combine(dataDir, "session.json");

    /// <summary>Where the session file is, for the self-test.</summary>
    public string PathForTests => FilePath;

    /// <summary>A missing, unreadable or malformed file reads as signed out.</summary>
    public Session? Load()
    {
        try
        {
            var session = File.Exists(FilePath) ? JsonSerializer.Deserialize<Session>(File.ReadAllBytes(FilePath)) : null;
            return session is { Token.Length: > 0, Account: not null } ? session : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Save(Session session) => AppPaths.WriteAtomic(FilePath, JsonSerializer.SerializeToUtf8Bytes(session));

    public void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

namespace ObdeRa.Launcher.Core;

/// <summary>One file a build is made of, with the size and SHA-256 it must have on disk.</summary>
public sealed record GameFile(string Path, long Size, string Sha256);

/// <summary>What it takes to start the game once the files are right.</summary>
public sealed record LaunchSpec(string Exe, IReadOnlyList<string> Args);

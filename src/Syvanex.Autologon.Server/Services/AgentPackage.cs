namespace Syvanex.Autologon.Server.Services;

/// <summary>
/// An agent-installer build: the file on disk, its name, its version and its size.
/// </summary>
public sealed record AgentPackage(string Path, string FileName, Version Version, long SizeBytes);

/// <summary>
/// Result of scanning for agent builds. <see cref="Selected"/> is the chosen
/// package (null if none); <see cref="Ignored"/> lists files that were not used.
/// </summary>
public sealed record AgentPackageScan(
    AgentPackage? Selected,
    IReadOnlyList<string> Ignored);

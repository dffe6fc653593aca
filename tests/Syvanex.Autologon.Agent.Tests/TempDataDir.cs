namespace Syvanex.Autologon.Agent.Tests;

/// <summary>A fresh agent data directory per test, removed afterwards.</summary>
sealed class TempDataDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("agent-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}

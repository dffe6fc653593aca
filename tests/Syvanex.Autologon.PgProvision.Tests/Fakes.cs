using System.IO.Enumeration;
using Syvanex.Autologon.PgProvision;

// Console output is captured by some tests, so this assembly's tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Syvanex.Autologon.PgProvision.Tests;

/// <summary>Records every command as "exe arg arg..."; answers are looked up by the longest matching prefix.</summary>
sealed class FakeRunner(FakeFs fs) : IProcessRunner
{
    public readonly List<string> Calls = [];
    /// <summary>
    /// Content of the --pwfile that initdb was given, read at the moment of the call; stays null if
    /// initdb never runs.
    /// </summary>
    public string? InitdbPassword;
    /// <summary>
    /// Defaults that tests may add to or overwrite: a stopped service, and a service whose binary
    /// is under /pg15 with data directory /pg/data.
    /// </summary>
    public readonly Dictionary<string, ProcessResult> Answers = new()
    {
        ["sc.exe query"] = new(0, "STATE              : 1  STOPPED"),
        ["sc.exe qc"] = new(0, "BINARY_PATH_NAME   : \"/pg15/pg_ctl.exe\" runservice -N \"SvcPg\" -D \"/pg/data\""),
        ["/pg15/postgres.exe -V"] = new(0, "postgres (PostgreSQL) 15.8"),
        ["/pg16/postgres.exe -V"] = new(0, "postgres (PostgreSQL) 16.4"),
        ["/pg15/pg_controldata.exe"] = new(0, "Data page checksum version:           0"),
    };

    public ProcessResult Run(string exe, params string[] args)
    {
        // Arguments are joined unquoted, so answer keys must match this plain joined text.
        var line = string.Join(" ", [exe, .. args]);
        Calls.Add(line);
        // initdb reads its superuser password from --pwfile, which must exist at that moment.
        if (exe.EndsWith("initdb.exe")) InitdbPassword = fs.ReadAllText(args.First(a => a.StartsWith("--pwfile="))["--pwfile=".Length..]);
        // The longest matching key wins, so "/pg15/postgres.exe -V" beats a shorter
        // "/pg15/postgres.exe". Unmatched commands succeed with exit code 0 and empty output.
        return Answers.Where(a => line.StartsWith(a.Key)).OrderByDescending(a => a.Key.Length).Select(a => a.Value).FirstOrDefault()
            ?? new ProcessResult(0, "");
    }
}

/// <summary>In-memory files and directories with '/' paths.</summary>
sealed class FakeFs : IFileSystem
{
    public readonly Dictionary<string, string> Files = [];
    public readonly HashSet<string> Dirs = [];
    /// <summary>
    /// Reported for every path: Size by DirectorySize, Free by FreeSpace; defaults are 1 GiB and 1
    /// TiB.
    /// </summary>
    public long Size = 1L << 30, Free = 1L << 40;

    /// <summary>
    /// Prefix test with a '/' boundary, so "/pg/data2" is not under "/pg/data".
    /// </summary>
    static bool Under(string path, string root) => path == root || path.StartsWith(root + "/");
    public void WriteAllText(string path, string content) => Files[path] = content;
    public string ReadAllText(string path) => Files.TryGetValue(path, out var c) ? c : throw new FileNotFoundException(path);
    public void CreateDirectory(string path) => Dirs.Add(path);
    public bool FileExists(string path) => Files.ContainsKey(path);
    public void Delete(string path)
    {
        // Removes the path itself and everything below it, whether stored as a file or a
        // directory.
        foreach (var f in Files.Keys.Where(f => Under(f, path)).ToList()) Files.Remove(f);
        Dirs.RemoveWhere(d => Under(d, path));
    }
    /// <summary>
    /// Any ancestor of a stored file counts as an existing directory, even if it was never created.
    /// </summary>
    public bool DirectoryExists(string path) => Dirs.Contains(path) || Files.Keys.Any(f => f.StartsWith(path + "/"));
    public void MoveDirectory(string source, string destination)
    {
        // Like a real directory move: the source must exist and the destination must not.
        if (!DirectoryExists(source) || DirectoryExists(destination)) throw new IOException($"cannot move {source} -> {destination}");
        // Rebases by swapping the source prefix: moving "/pg/data" to "/pg/old" turns
        // "/pg/data/PG_VERSION" into "/pg/old/PG_VERSION".
        foreach (var f in Files.Keys.Where(f => Under(f, source)).ToList()) { Files[destination + f[source.Length..]] = Files[f]; Files.Remove(f); }
        foreach (var d in Dirs.Where(d => Under(d, source)).ToList()) { Dirs.Remove(d); Dirs.Add(destination + d[source.Length..]); }
    }
    /// <summary>
    /// Candidates are the created directories plus each file's immediate parent. Only direct
    /// children of parent whose name matches the wildcard pattern are returned.
    /// </summary>
    public IReadOnlyList<string> EnumerateDirectories(string parent, string searchPattern) =>
        Files.Keys.Select(Path.GetDirectoryName).Concat(Dirs).OfType<string>().Distinct()
            .Where(d => Path.GetDirectoryName(d) == parent && FileSystemName.MatchesSimpleExpression(searchPattern, Path.GetFileName(d))).ToList();
    public long DirectorySize(string path) => Size;
    public long FreeSpace(string path) => Free;
}

sealed class FakeProbe : ISystemProbe
{
    public readonly HashSet<int> Ports = [];
    public readonly HashSet<string> Services = [];
    public bool IsPortListening(int port) => Ports.Contains(port);
    public bool ServiceExists(string name) => Services.Contains(name);
}

sealed class FakeLock : IDataDirLock
{
    public readonly List<string> Calls = [];
    public readonly List<string> Leaks = [];
    public void Apply(string dir) => Calls.Add("apply " + dir);
    public void ApplyCredentialDir(string dir) => Calls.Add("cred " + dir);
    /// <summary>
    /// Returns the Leaks list that the test filled in, after recording the call.
    /// </summary>
    public IReadOnlyList<string> Verify(string dir) { Calls.Add("verify " + dir); return Leaks; }
}

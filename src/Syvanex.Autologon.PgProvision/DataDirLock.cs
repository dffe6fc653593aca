using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Syvanex.Autologon.PgProvision;

// The data directory is locked to SYSTEM, local administrators and the service account; any
// explicit grants to broad principals (Users, Everyone, Authenticated Users) are stripped.
public sealed class DataDirLock : IDataDirLock
{
    /// <summary>
    /// Well-known SIDs are passed to icacls with a leading '*' so they resolve the same way
    /// regardless of the display language of account names.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AdminsSid = "S-1-5-32-544";
    private const string NetworkServiceSid = "S-1-5-20";

    /// <summary>
    /// Any rule naming one of these SIDs counts as a leak in Verify, whether it comes from an
    /// explicit grant or from inheritance.
    /// </summary>
    private static readonly string[] BroadSids =
        ["S-1-5-32-545" /* BUILTIN\Users */, "S-1-1-0" /* Everyone */, "S-1-5-11" /* Authenticated Users */];

    private readonly IProcessRunner _runner;
    public DataDirLock(IProcessRunner runner) => _runner = runner;

    /// <summary>
    /// Data directory: SYSTEM, local admins and Network Service, which gets full control so the
    /// service can run the cluster.
    /// </summary>
    public void Apply(string dir) => Lock(dir, SystemSid, AdminsSid, NetworkServiceSid);

    // Credential directory: SYSTEM + local admins only.
    public void ApplyCredentialDir(string dir) => Lock(dir, SystemSid, AdminsSid);

    private void Lock(string dir, params string[] grantSids)
    {
        if (!Directory.Exists(dir)) throw new DirectoryNotFoundException(dir);
        // Strip inherited ACEs and grant full control only to the given SIDs.
        var args = new List<string> { dir, "/inheritance:r" };
        // (OI)(CI) makes each grant inherit to files and subfolders, so the reset further down
        // leaves children with only these principals.
        foreach (var sid in grantSids) { args.Add("/grant:r"); args.Add("*" + sid + ":(OI)(CI)F"); }
        args.Add("/Q");
        // Each icacls step must succeed before the next one runs; a failed step throws and stops
        // the rest.
        Check(_runner.Run("icacls.exe", args.ToArray()), "lock", dir);
        // Remove any explicit grants to broad principals on the directory.
        var deny = new List<string> { dir, "/remove:g" };
        deny.AddRange(BroadSids.Select(s => "*" + s));
        deny.Add("/Q");
        // "/remove:g" removes only grant entries, so deny entries for these principals stay in
        // place.
        Check(_runner.Run("icacls.exe", deny.ToArray()), "strip broad principals from", dir);
        // Reset existing children so they inherit the locked ACL.
        if (Directory.EnumerateFileSystemEntries(dir).Any())
        {
            // The wildcard covers only the top-level entries, and /T carries the reset down the
            // tree. /C keeps going past per-file errors, but a nonzero exit still throws here.
            Check(_runner.Run("icacls.exe", Path.Combine(dir, "*"), "/reset", "/T", "/C", "/Q"),
                "reset children of", dir);
        }
    }

    private static void Check(ProcessResult result, string what, string dir)
    {
        // Output holds stdout and stderr combined, so the icacls error text ends up in the
        // exception message.
        if (result.ExitCode != 0)
            throw new InvalidOperationException($"icacls failed to {what} '{dir}' (exit {result.ExitCode}): {result.Output}");
    }

    // Returns every access rule naming a broad principal anywhere in the tree.
    public IReadOnlyList<string> Verify(string dir)
    {
        // The root directory is inspected first, then every descendant at any depth. Throws if the
        // directory does not exist.
        var leaks = new List<string>();
        InspectPath(dir, leaks);
        foreach (var child in Directory.EnumerateFileSystemEntries(dir, "*", SearchOption.AllDirectories))
            InspectPath(child, leaks);
        return leaks;
    }

    private static void InspectPath(string path, List<string> leaks)
    {
        var acl = Directory.Exists(path)
            ? (System.Security.AccessControl.CommonObjectSecurity)new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        // Both explicit and inherited rules are read as SIDs, so the comparison is not affected by
        // account-name localisation.
        foreach (System.Security.AccessControl.FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier)))
        {
            var sid = ((System.Security.Principal.SecurityIdentifier)rule.IdentityReference).Value;
            if (BroadSids.Contains(sid)) leaks.Add(path + " -> " + sid);
        }
    }
}

/*
 * Wraps the file operations used here behind an interface so they can be replaced. RealFileSystem
 * forwards each call to System.IO.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Syvanex.Autologon.PgProvision;

public interface IFileSystem
{
    void WriteAllText(string path, string content);
    string ReadAllText(string path);
    void CreateDirectory(string path);
    bool FileExists(string path);
    void Delete(string path);

    /// <summary>
    /// These default bodies let other implementations skip the directory members. They report that
    /// no directory exists, list nothing, and throw NotSupportedException for the move, size and
    /// free-space calls.
    /// </summary>
    bool DirectoryExists(string path) => false;
    void MoveDirectory(string source, string destination) => throw new System.NotSupportedException();
    IReadOnlyList<string> EnumerateDirectories(string parent, string searchPattern) => System.Array.Empty<string>();
    long DirectorySize(string path) => throw new System.NotSupportedException();
    long FreeSpace(string path) => throw new System.NotSupportedException();
}

public sealed class RealFileSystem : IFileSystem
{
    /// <summary>
    /// Writes UTF-8 without a byte-order mark.
    /// </summary>
    public void WriteAllText(string path, string content) => File.WriteAllText(path, content, new UTF8Encoding(false));
    public string ReadAllText(string path) => File.ReadAllText(path);
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
    public bool FileExists(string path) => File.Exists(path);
    public void Delete(string path)
    {
        // A directory is removed with all its contents. If the path matches nothing, the call does
        // nothing.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        else if (File.Exists(path)) File.Delete(path);
    }

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public void MoveDirectory(string source, string destination)
    {
        // Retry transient sharing / access failures, up to ten attempts in all.
        for (int attempt = 1; ; attempt++)
        {
            // The first nine IOException or UnauthorizedAccessException failures each wait 500 ms
            // before the next try, up to 4.5 s in total. The tenth failure is thrown.
            try { Directory.Move(source, destination); break; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(500); }
            catch (UnauthorizedAccessException) when (attempt < 10) { Thread.Sleep(500); }
        }
    }

    public IReadOnlyList<string> EnumerateDirectories(string parent, string searchPattern) =>
        Directory.Exists(parent) ? Directory.GetDirectories(parent, searchPattern) : System.Array.Empty<string>();

    /// <summary>
    /// Adds up the lengths of all files in the tree. Directory entries themselves add nothing.
    /// </summary>
    public long DirectorySize(string path) =>
        new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

    /// <summary>
    /// Reports the free space on the drive that holds the fully resolved path.
    /// </summary>
    public long FreeSpace(string path) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
}

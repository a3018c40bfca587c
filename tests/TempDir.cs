/*
 * Gives each test a folder under the system temp path, named from the first 8 hex digits of a new
 * GUID. Dispose removes the folder recursively and ignores an IOException from a file still in
 * use.
 */
namespace Ro3.Launcher.Tests;

/// <summary>A folder of the test's own, removed afterwards.</summary>
internal sealed class TempDir : IDisposable
{
    public TempDir()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ro3-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path);
    }

    public string Path { get; }

    public string File(string relative) => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

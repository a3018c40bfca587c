using System.Text.Json;

namespace RO3.Recovery.Install;

/// <summary>
/// The client folder's recovery area: the installed state, the staging folder that downloads
/// land in, and the backup that makes applying them undoable.
/// </summary>
public static class RecoveryTransaction
{
    internal static string StatePath(string root) => Path.Combine(root, ".recovery", "installed.json");
    internal static string StagingPath(string root, string file) => Path.Combine(root, ".recovery", "staging", file);
    private static string BackupPath(string root, string file) => Path.Combine(root, ".recovery", "backup", file);

    public static RecoveryInstalledState ReadInstalledState(string root)
    {
        string path = StatePath(root);
        if (!File.Exists(path))
        {
            throw new InvalidOperationException("not_installed");
        }
        try
        {
            return JsonSerializer.Deserialize<RecoveryInstalledState>(File.ReadAllText(path), RecoveryJson.Options)
                ?? throw new InvalidDataException();
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            throw new InvalidOperationException("unreadable");
        }
    }

    internal static RecoveryInstalledState? TryReadInstalledState(string root)
    {
        try
        {
            return ReadInstalledState(root);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    internal static void WriteInstalledState(string root, RecoveryInstalledState state)
    {
        string path = StatePath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(state, RecoveryJson.Options));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>
    /// Moves each staged file into place, the file it replaces first into the backup. Returns null
    /// when all are applied; after a failure puts back what was replaced, removes what was added
    /// and returns <c>restored</c>, or <c>failed</c> when that did not fully succeed.
    /// </summary>
    internal static string? Apply(string root, IReadOnlyList<string> files, Action<int> applying)
    {
        var touched = new List<string>();
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                applying(i);
                string target = Path.Combine(root, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                if (File.Exists(target))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(BackupPath(root, files[i]))!);
                    File.Move(target, BackupPath(root, files[i]), overwrite: true);
                }
                touched.Add(files[i]);
                File.Move(StagingPath(root, files[i]), target);
            }
            return null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Rollback(root, touched) ? "restored" : "failed";
        }
    }

    private static bool Rollback(string root, List<string> touched)
    {
        bool restored = true;
        for (int i = touched.Count - 1; i >= 0; i--)
        {
            string target = Path.Combine(root, touched[i]);
            try
            {
                if (File.Exists(BackupPath(root, touched[i])))
                {
                    File.Move(BackupPath(root, touched[i]), target, overwrite: true);
                }
                else if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                restored = false;
            }
        }
        return restored;
    }

    /// <summary>Records the new state and drops the staging folder and the backup.</summary>
    internal static void Commit(string root, RecoveryInstalledState state)
    {
        WriteInstalledState(root, state);
        foreach (string folder in new[] { "staging", "backup" })
        {
            string path = Path.Combine(root, ".recovery", folder);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
    }
}

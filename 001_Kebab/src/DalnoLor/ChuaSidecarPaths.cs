namespace Kebab.DalnoLor;

/// <summary>
/// Where Chua sidecars live: the owner "dir/name" has its links in "dir/.name.chua" beside it
/// (the same mapping as ChuaPlugin's sidecar path).
/// </summary>
internal static class ChuaSidecarPaths
{
    private const string Suffix = ".chua";

    /// <summary>Folders that are never searched for sidecars.</summary>
    private static readonly HashSet<string> SkippedDirs = new(StringComparer.OrdinalIgnoreCase) { ".git", "node_modules" };

    public static bool IsSidecarName(string fileName)
        => fileName.Length > Suffix.Length + 1 && fileName[0] == '.' && fileName.EndsWith(Suffix, StringComparison.Ordinal);

    /// <summary>Every ".name.chua" sidecar under root, depth first, in ordinal order per folder.</summary>
    public static IEnumerable<string> EnumerateChuaFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0)
        {
            var dir = pending.Pop();
            string[] files, dirs;
            try
            {
                files = Directory.GetFiles(dir);
                dirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
                if (IsSidecarName(Path.GetFileName(file)))
                    yield return file;
            Array.Sort(dirs, StringComparer.Ordinal);
            for (var i = dirs.Length - 1; i >= 0; i--)
                if (!SkippedDirs.Contains(Path.GetFileName(dirs[i])))
                    pending.Push(dirs[i]);
        }
    }

    /// <summary>"dir/name" gives "dir/.name.chua".</summary>
    public static string SidecarPathFromOwner(string ownerPath)
        => Path.Combine(Path.GetDirectoryName(ownerPath) ?? "", "." + Path.GetFileName(ownerPath) + Suffix);

    /// <summary>"dir/.name.chua" gives "dir/name".</summary>
    public static string OwnerPathFromSidecar(string sidecarPath)
    {
        var name = Path.GetFileName(sidecarPath);
        var ownerName = IsSidecarName(name) ? name.Substring(1, name.Length - 1 - Suffix.Length) : name;
        return Path.Combine(Path.GetDirectoryName(sidecarPath) ?? "", ownerName);
    }
}

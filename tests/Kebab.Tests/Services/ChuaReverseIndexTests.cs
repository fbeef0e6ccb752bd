/*
 * Builds a small work tree with a .git folder, docs and src, and calls ChuaReverseIndex directly
 * without a server. It checks root discovery from a file, reverse lookup by line, and index
 * refresh after a sidecar is deleted. Each test instance gets its own temp folder, removed in
 * Dispose.
 */
using Kebab.DalnoLor;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>Reverse links: the root is the git work tree, and the index follows sidecar changes.</summary>
public sealed class ChuaReverseIndexTests : IDisposable
{
    readonly string _dir = TestPaths.NewTempDir("chua-root");

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Links_from_other_folders_of_the_work_tree_are_found_and_dropped_with_their_sidecar()
    {
        Directory.CreateDirectory(Path.Combine(_dir, ".git"));
        var docs = Directory.CreateDirectory(Path.Combine(_dir, "docs")).FullName;
        var src = Directory.CreateDirectory(Path.Combine(_dir, "src")).FullName;
        var target = Path.Combine(src, "b.txt");
        File.WriteAllText(target, "1\n2\n3\n4\n");
        File.WriteAllText(Path.Combine(docs, "a.md"), "see b\n");
        var sidecar = Path.Combine(docs, ".a.md.chua");
        File.WriteAllText(sidecar, "{\"links\":[{\"file\":\"../src/b.txt\",\"linkedwords\":\"see b\",\"lineSt-End\":\"2-3\"}]}");

        // Root discovery from src/b.txt climbs to the folder holding .git.
        Assert.Equal(_dir, ChuaReverseIndex.DiscoverRoot(target));
        var links = ChuaReverseIndex.LookupReverse(_dir, target, 3);
        Assert.Equal(Path.Combine(docs, "a.md"), Assert.Single(links).SourcePath);
        Assert.Empty(ChuaReverseIndex.LookupReverse(_dir, target, 4));

        File.Delete(sidecar);
        // A null line asks for links at any line. Once the sidecar is deleted, none remain and the
        // sidecar count drops to 0.
        Assert.Empty(ChuaReverseIndex.LookupReverse(_dir, target, null));
        Assert.Equal(0, ChuaReverseIndex.GetStats(_dir).SidecarCount);
    }
}

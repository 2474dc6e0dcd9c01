/*
 * Checks the path helpers, covering both rebasing a local path and joining and splitting cloud
 * paths; cloud paths use backslashes and drop leading, trailing and empty parts.
 */
using ixvoTra.Sync.Shared.Helpers;
using Xunit;

namespace ixvoTra.Sync.Tests.Shared;

public class PathHelperTests
{
    [Fact]
    public void RenamedBaseReplacesTheLeadingSegments()
    {
        // x/y/sub/f.eml rebased onto x/z replaces its two leading segments and gives
        // x/z/sub/f.eml.
        var moved = Path.Combine("x", "y", "sub", "f.eml").ReplaceBasePath(Path.Combine("x", "z"));

        Assert.Equal(Path.Combine("x", "z", "sub", "f.eml"), moved);
        Assert.Throws<ArgumentException>(() => "x".ReplaceBasePath(Path.Combine("a", "b")));
    }

    [Fact]
    public void CloudPathsAreJoinedAndSplitWithBackslashes()
    {
        Assert.Equal(@"a\b\c", PathHelper.CombineCloud("/a/", "", @"b\", "c"));
        // "/a/ b /" splits into a and b: the spaces are trimmed and the empty parts are dropped.
        Assert.Equal(new[] { "a", "b" }, PathHelper.GetPathSegments("/a/ b /"));
        Assert.Equal("a", PathHelper.GetDirectoryName(@"a\b"));
        Assert.Equal("/", PathHelper.GetDirectoryName("/a"));
        Assert.Equal("b", PathHelper.GetFileName("/a/b"));
        // Both ':' and '/' become underscores.
        Assert.Equal("a_b_c", PathHelper.ReplaceInvalidFolderChars("a:b/c"));
    }
}

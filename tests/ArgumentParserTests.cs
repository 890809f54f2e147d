/*
 * Runs one command line through ArgumentParser: a leading '-' or '/' is dropped, keys match
 * without case and a later duplicate wins, a value keeps any later colons, and a key with no or
 * empty value counts as present but yields the default.
 */
using J1939Frames;
using Xunit;

namespace Mirovia.Tests;

public class ArgumentParserTests
{
    [Fact]
    public void KeysAndValues_FollowTheCommandLineRules()
    {
        var p = new ArgumentParser(new[] { "-Size:1x2", "/path:C:\\data", "flag", "  ", ":odd", "-size:3x4", "-empty:", "-n:12", "-bad:x" });
        Assert.Equal("3x4", p.GetOrDefault("SIZE", "d"));
        Assert.Equal("C:\\data", p.GetOrDefault("path", "d"));
        Assert.True(p.HasKey("flag"));
        Assert.Equal("d", p.GetOrDefault("flag", "d"));
        Assert.True(p.HasKey(":odd"));
        Assert.True(p.HasKey("empty"));
        Assert.Equal("d", p.GetOrDefault("empty", "d"));
        Assert.False(p.HasKey("missing"));
        Assert.Equal(12, p.GetIntOrDefault("n", 5));
        Assert.Equal(5, p.GetIntOrDefault("bad", 5));
        Assert.Equal(5, p.GetIntOrDefault("missing", 5));
    }
}

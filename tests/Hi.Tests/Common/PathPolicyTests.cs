using Hi.Common.Messages;
using Hi.Common.PathUtils;
using Xunit;

namespace Hi.Tests.Common;

public class PathPolicyTests
{
    static readonly string Base = Path.Combine(Path.GetTempPath(), "hi-path-policy");

    [Fact]
    public void UnrestrictedPolicyOnlyCombinesWithTheBase()
    {
        var policy = new PathPolicy();

        Assert.False(policy.IsRestricted);
        Assert.Equal(Path.GetFullPath(Path.Combine(Base, "a/../b.db")), policy.Resolve(Base, "a/../b.db", PathAccess.Write));
        Assert.Equal(Path.GetFullPath("/elsewhere/x"), policy.Resolve(Base, "/elsewhere/x", PathAccess.Write));
    }

    [Fact]
    public void RestrictedPolicyRefusesPathsOutsideItsRootsAndWritesUnderReadOnlyRoots()
    {
        var data = Path.Combine(Base, "data");
        var resource = Path.Combine(Base, "resource");
        var policy = new PathPolicy([new PathRoot(data, false), new PathRoot(resource, true)]);

        Assert.True(policy.TryResolve(data, "r/x.db", PathAccess.Write, out var full, out _));
        Assert.Equal(Path.Combine(data, "r", "x.db"), full);
        Assert.True(policy.TryResolve(resource, "m.xml", PathAccess.Read, out _, out _));
        Assert.False(policy.TryResolve(resource, "m.xml", PathAccess.Write, out _, out var readOnly));
        Assert.Equal(PathRefusal.ReadOnly, readOnly);
        Assert.False(policy.TryResolve(data, "../other/x.db", PathAccess.Read, out _, out var undesignated));
        Assert.Equal(PathRefusal.Undesignated, undesignated);
        Assert.False(policy.TryResolveUnder(Path.Combine(data, "r"), "../y.db", PathAccess.Read, out _, out var escapes));
        Assert.Equal(PathRefusal.Escapes, escapes);
        Assert.False(policy.TryResolveEntryUnder(data, "r/x.db", out _, out var notConfined));
        Assert.Equal(PathRefusal.NotConfined, notConfined);
        Assert.Single(policy.RootsHolding(Path.Combine(resource, "m.xml")));

        var refused = Assert.Throws<PathRefusedException>(() => policy.Resolve(null, "/elsewhere/x", PathAccess.Read));
        Assert.Equal(PathRefusal.Undesignated, refused.Refusal);
        var collector = new MessageCollector();
        Assert.False(policy.TryResolve(null, "/elsewhere/x", PathAccess.Read, collector, out _));
        Assert.Equal(MessageSeverity.Error, Assert.Single(collector.Messages).GetSeverity());
    }
}

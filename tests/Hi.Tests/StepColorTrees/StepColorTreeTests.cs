using System.Globalization;
using System.Xml.Linq;
using Hi.MachiningProcs;
using Xunit;

namespace Hi.Tests.StepColorTrees;

public class StepColorTreeTests
{
    /// <summary>
    /// Nodes are tried in document order and the first that matches wins; a node with no When
    /// always matches. Keys in a Term are read from the step's values.
    /// </summary>
    const string LoadTreeXml = """
        <StepColorTree Key="Load" Memo="Load state" NextId="6">
          <Leaf Id="1" Memo="Collision" HueDeg="0">
            <When Join="All"><Term Key="Collide" Op="HasValue" /></When>
          </Leaf>
          <Group Id="2" Memo="Cutting">
            <When Join="All"><Term Key="Geom" Op="Eq" Threshold="1" /></When>
            <Leaf Id="3" Memo="Overload" ShortName="Over" HueDeg="28" ValueFrom="StressRat">
              <When Join="Any"><Term Key="StressRat" Op="Ge" Threshold="1" /><Term Key="SpdlRat" Op="Gt" Threshold="1.5" /></When>
            </Leaf>
            <Leaf Id="4" Memo="Normal" HueDeg="120" />
          </Group>
          <Leaf Id="5" Memo="Rapid" />
        </StepColorTree>
        """;

    /// <summary>
    /// Keys not given stay NaN, which the tree treats as having no value. A key missing from
    /// compiled.Keys makes IndexOf return -1 and the write throws.
    /// </summary>
    static double[] Values(CompiledStepColorTree compiled, params (string Key, double Value)[] given)
    {
        var values = Enumerable.Repeat(double.NaN, compiled.Keys.Count).ToArray();
        foreach (var (key, value) in given)
            values[compiled.Keys.ToList().IndexOf(key)] = value;
        return values;
    }

    [Fact]
    public void TreeReadFromXmlClassifiesStepsIntoLeavesAndWritesBackTheSameXml()
    {
        var src = XElement.Parse(LoadTreeXml);
        var tree = new StepColorTree(src);

        Assert.Empty(tree.LoadProblems);
        Assert.Empty(tree.FindProblems());
        Assert.True(XNode.DeepEquals(src, tree.MakeXmlSource(null, null, false)));

        var compiled = tree.Compile();
        // Keys follow the order of first use in the tree, depth first.
        Assert.Equal(["Collide", "Geom", "StressRat", "SpdlRat"], compiled.Keys);
        // Leaf 1 comes before group 2, so a collision wins even while cutting.
        Assert.Equal(1, compiled.Classify(Values(compiled, ("Collide", 1), ("Geom", 1)), out _));
        Assert.Equal(3, compiled.Classify(Values(compiled, ("Geom", 1), ("StressRat", 1.2)), out var overload));
        Assert.Equal(1.2, overload);
        // Only SpdlRat made the Any hold; ValueFrom's StressRat has no value, so the out value is
        // NaN.
        Assert.Equal(3, compiled.Classify(Values(compiled, ("Geom", 1), ("SpdlRat", 2)), out var noStress));
        Assert.True(double.IsNaN(noStress));
        // 0.5 fails Ge 1 and SpdlRat is NaN, so the step falls through to leaf 4, which has no
        // When.
        Assert.Equal(4, compiled.Classify(Values(compiled, ("Geom", 1), ("StressRat", 0.5)), out _));
        // The group fails on Geom, so none of its children are tried and leaf 5 catches the step.
        Assert.Equal(5, compiled.Classify(Values(compiled, ("Geom", 0)), out _));
    }

    [Fact]
    public void BuiltInTreesBuildWithoutProblemsAndTakeTheCultureText()
    {
        foreach (var key in BuiltInStepColorTrees.KeysInOrder)
        {
            var tree = BuiltInStepColorTrees.New(key);
            Assert.Empty(tree.FindProblems());
            Assert.NotNull(tree.Compile());
            Assert.Empty(new StepColorTree(tree.MakeXmlSource(null, null, false)).LoadProblems);
        }
        var ja = BuiltInStepColorTrees.NewMachiningState(CultureInfo.GetCultureInfo("ja"));
        Assert.Equal("加工状態", ja.Name);
        Assert.Equal("Machining State", BuiltInStepColorTrees.NewMachiningState().Name);
        // For this culture the given short text comes back unchanged.
        Assert.Equal("Stress over", BuiltInStepColorTrees.ShortText("Stress overload", "Stress over", CultureInfo.GetCultureInfo("fr")));

        var state = BuiltInStepColorTrees.NewMachiningState().Compile();
        Assert.Equal(BuiltInStepColorTrees.HighBreakageProbabilityLeafId, state.Classify(Values(state,
            (StepPropertyKeys.Geom, 1), (StepPropertyKeys.StressRat, 0.5), (StepPropertyKeys.SpdlTrqBrief, 0.5), (StepPropertyKeys.SpdlPwrBrief, 0.5), (StepPropertyKeys.BreakageProbRat, 2)), out _));
        Assert.Equal(BuiltInStepColorTrees.ThermalStressOverloadLeafId, state.Classify(Values(state, (StepPropertyKeys.Geom, 1), (StepPropertyKeys.ThrmlRat, 2)), out _));
    }

    [Fact]
    public void BrokenTreeReportsItsProblemsAndDoesNotCompile()
    {
        var tree = new StepColorTree
        {
            NextId = 10,
            Nodes =
            [
                new StepColorLeaf { Id = 1, Hue_deg = 400, When = StepColorCondition.All(new StepColorTerm("A", StepColorOp.Gt)) },
                new StepColorGroup { Id = 1, When = StepColorCondition.Any() },
                new StepColorLeaf { Id = 3 },
                new StepColorLeaf { Id = 4, When = StepColorCondition.All(new StepColorTerm(null, StepColorOp.HasValue)) },
            ],
        };

        // Refuses marks the problems that make Compile return null; the others are warnings.
        var problems = tree.FindProblems().Select(p => (p.Code, p.Path, p.Refuses)).ToList();

        // Problems follow tree order. Nodes[2] has no When and always matches, so Nodes[3] after
        // it is flagged.
        Assert.Equal(
        [
            (XmlProblemMessages.MissingKey, "", true),
            (XmlProblemMessages.ThresholdMissing, "Nodes[0].When.Terms[0]", true),
            (XmlProblemMessages.HueOutOfRange, "Nodes[0]", false),
            (XmlProblemMessages.IdDuplicated, "Nodes[1]", true),
            (XmlProblemMessages.NoTerms, "Nodes[1].When", false),
            (XmlProblemMessages.GroupHasNoChildren, "Nodes[1]", false),
            (XmlProblemMessages.MissingTermKey, "Nodes[3].When.Terms[0]", true),
            (XmlProblemMessages.LaterSiblingOverrides, "Nodes[3]", false),
        ], problems);
        Assert.Null(tree.Compile());
    }

    [Fact]
    public void UnreadableXmlIsKeptAsItWasAndRefused()
    {
        // The Term with Op "Between" cannot be read. The source is kept whole, so writing gives it
        // back unchanged.
        var src = XElement.Parse("""<StepColorTree Key="K" NextId="2"><Leaf Id="1"><When><Term Key="A" Op="Between" /></When></Leaf></StepColorTree>""");
        var tree = new StepColorTree(src);

        Assert.Empty(tree.Nodes);
        Assert.Equal([XmlProblemMessages.UnreadableSource], tree.FindProblems().Select(p => p.Code));
        Assert.True(XNode.DeepEquals(src, tree.MakeXmlSource(null, null, false)));
        Assert.Null(tree.Compile());
    }

    [Fact]
    public void LoadingRenumbersMissingDuplicatedAndOutOfRangeIds()
    {
        // NextId is raised past 5. The duplicate, the out-of-range and the missing id then take 6,
        // 7 and 8, and NextId ends at 9.
        var tree = new StepColorTree(XElement.Parse(
            """<StepColorTree Key="K" NextId="2"><Leaf Id="5"><When><Term Key="A" Op="HasValue" /></When></Leaf><Leaf Id="5"><When><Term Key="B" Op="HasValue" /></When></Leaf><Leaf Id="2000000"><When><Term Key="C" Op="HasValue" /></When></Leaf><Leaf /></StepColorTree>"""));

        Assert.Equal([5, 6, 7, 8], tree.Nodes.Select(n => n.Id));
        Assert.Equal(9, tree.NextId);
        Assert.Equal(
            [XmlProblemMessages.NextIdTooSmall, XmlProblemMessages.IdDuplicated, XmlProblemMessages.IdOutOfDomain, XmlProblemMessages.IdMissing],
            tree.LoadProblems.Select(p => p.Code));
        // Renumbering leaves the tree sound; what was changed stays in LoadProblems only.
        Assert.Empty(tree.FindProblems());
    }

    [Fact]
    public void CompilingWithAbsentKeysOmitsNarrowsAndDropsValues()
    {
        var tree = new StepColorTree
        {
            Key = "K",
            Nodes =
            [
                new StepColorLeaf { Id = 1, When = StepColorCondition.All(new StepColorTerm("X", StepColorOp.Gt, 1)) },
                new StepColorLeaf { Id = 2, When = StepColorCondition.Any(StepColorTerm.NoValue("X"), new StepColorTerm("Z", StepColorOp.Eq, 1)) },
                new StepColorLeaf { Id = 3, ValueKey = "X", When = StepColorCondition.All(StepColorTerm.NoValue("X")) },
                new StepColorLeaf { Id = 4 },
            ],
        };
        // With X absent, the tree is compiled as if X never has a value.
        var absent = new HashSet<string> { "X" };

        var compiled = tree.Compile(absent);

        var spec = compiled.Specialization;
        // Leaf 1 needs X > 1 and never holds. Leaf 4 sits behind leaf 2, which now always holds.
        Assert.Equal([1, 4], spec.Omitted.Select(n => n.Id));
        Assert.Equal([(2, true), (3, true)], spec.Narrowed.Select(n => (n.Id, n.HoldsAlways)));
        // Leaf 3's ValueKey is X, so it yields no value.
        Assert.Equal([3], spec.Valueless.Select(n => n.Id));
        Assert.True(compiled.IsCompiledFor(absent));
        Assert.Empty(compiled.Authored.AbsentKeys);
        Assert.False(compiled.HasSameLogicAs(compiled.Authored));
        // Once NoValue("X") always holds, the Z term is never needed, so no key is read.
        Assert.Empty(compiled.Keys);
        // The values do not matter any more; every step lands in leaf 2.
        Assert.Equal(2, compiled.Classify([1.0], out _));
        Assert.Equal(2, compiled.Classify([0.0], out var value));
        Assert.True(double.IsNaN(value));
        // Authored keeps the logic as written: X = 2 still reaches leaf 1.
        Assert.Equal(1, compiled.Authored.Classify(Values(compiled.Authored, ("X", 2)), out _));
    }
}

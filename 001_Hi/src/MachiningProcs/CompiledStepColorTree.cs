/*
 * Flattens a StepColorTree of groups and leaves into pre-order arrays of nodes and condition
 * terms, then classifies a row of per-key values by walking those arrays to the first leaf whose
 * own condition and its enclosing groups' conditions hold. Compile builds the arrays with the
 * nested Build function; it rewrites conditions on keys declared absent and records what it
 * omitted or narrowed, and when absent keys are given it also compiles the full tree and keeps it
 * as Authored. The constructor then precomputes, for each leaf, the equality values its ancestors
 * imply and which later nodes those values rule out. FindHoldingAfter uses these tables to report,
 * with three-valued logic, which later leaves might also hold. Values are indexed by key order in
 * Keys, and NaN stands for a missing value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Coloring;

namespace Hi.MachiningProcs;

/// <summary>Read-only fast projection of a <see cref="StepColorTree"/> compilation.</summary>
public sealed class CompiledStepColorTree
{
  /// <summary>
  /// Takes the arrays built by Compile and derives per-leaf tables from them; nodes must be in
  /// pre-order, with each End one past the node's last descendant.
  /// </summary>
  private CompiledStepColorTree(
    string key, string name,
    string[] keys, Node[] nodes, Condition[] conditions, Leaf[] leaves,
    Dictionary<int, double> idHues,
    IReadOnlySet<string> absentKeys,
    StepColorTreeSpecialization specialization,
    CompiledStepColorTree authoredSource)
  {
    this.key = key;
    this.name = name;
    this.keys = keys;
    this.nodes = nodes;
    this.conditions = conditions;
    this.leaves = leaves;
    this.IdHues = idHues;
    this.AbsentKeys = absentKeys;
    this.Specialization = specialization;
    this.authoredSource = authoredSource;

    var nodeCount = nodes.Length;
    aNodeAt = new int[leaves.Length];
    aNodeLive = new bool[leaves.Length];
    aSubsumed = new bool[leaves.Length][];
    aHoldsLater = new bool[leaves.Length];

    // One pass finds each node's nearest enclosing group using a stack of open groups, marks every
    // node inside a Shadowed subtree, and records each leaf's node index and whether it lies
    // outside such a subtree.
    var subtreeHasLeaf = new bool[nodeCount];
    var ancestor = new int[nodeCount];
    var ancestors = new Stack<int>();
    for (var i = 0; i < nodeCount; i++)
    {
      // A group stays open until the index reaches its End. With nodes G(End 3), A, B, C, node C
      // at index 3 pops G and gets ancestor -1.
      while (ancestors.Count > 0 && i >= nodes[ancestors.Peek()].End)
        ancestors.Pop();
      ancestor[i] = ancestors.Count > 0 ? ancestors.Peek() : -1;
      if (!nodes[i].IsLeaf)
        ancestors.Push(i);

      // Marking covers the node's whole range, so any leaf below a Shadowed node gets aNodeLive
      // false.
      if (nodes[i].Shadowed)
      {
        for (var k = i; k < nodes[i].End; k++) subtreeHasLeaf[k] = true;
      }

      if (nodes[i].IsLeaf)
      {
        aNodeAt[nodes[i].LeafIndex] = i;
        aNodeLive[nodes[i].LeafIndex] = !subtreeHasLeaf[i];
      }
    }

    var learned = new Dictionary<int, double>();

    // For each leaf, the Eq terms on conditional All nodes from the leaf up to the root are values
    // the keys must have had for the walk to reach it.
    for (var i = 0; i < leaves.Length; i++)
    {
      learned.Clear();

      for (var node = aNodeAt[i]; node >= 0;)
      {
        var nodeRef = nodes[node];
        if (!nodeRef.Unconditional && nodeRef.Join == StepColorJoin.All)
        {
          var nEnd = nodeRef.TermStart + nodeRef.TermCount;
          for (var t = nodeRef.TermStart; t < nEnd; t++)
          {
            // TryAdd keeps the first value found, which is the one nearest the leaf.
            if (conditions[t].Op == StepColorOp.Eq)
              learned.TryAdd(conditions[t].KeyIndex, conditions[t].Threshold);
          }
        }

        node = ancestor[node];
      }

      bool[] subsumed = null;
      if (learned.Count > 0)
      {
        // Only nodes after the leaf in pre-order are checked, because FindHoldingAfter never looks
        // back. The mask stays null when nothing is ruled out, and readers test for null before
        // indexing.
        for (var k = aNodeAt[i] + 1; k < nodeCount; k++)
        {
          if (Subsumes(nodes[k], learned))
          {
            subsumed ??= new bool[nodeCount];
            subsumed[k] = true;
          }
        }
      }

      aSubsumed[i] = subsumed;

      // Becomes true at the first later conditional leaf that no Shadowed or subsumed subtree cuts
      // off. Group conditions are not evaluated here, so this is a may-hold flag, and an
      // unconditional leaf never sets it.
      for (var j = aNodeAt[i] + 1; j < nodeCount && !aHoldsLater[i];)
      {
        if (nodes[j].Shadowed || subsumed is not null && subsumed[j])
        {
          // Jumping to End skips the node together with its whole subtree.
          j = nodes[j].End;
        }
        else
        {
          aHoldsLater[i] = nodes[j].IsLeaf && !nodes[j].Unconditional;
          j++;
        }
      }
    }
  }

  /// <summary>
  /// Whether the node's `When` cannot hold under the `learned` values of this step.
  /// </summary>
  bool Subsumes(in Node node, Dictionary<int, double> learned)
  {
    // An unconditional node always holds, so learned values can never rule it out.
    if (node.Unconditional)
    {
      return false;
    }

    var end = node.TermStart + node.TermCount;
    // With All, one term on a learned key that fails under the learned value is enough: if key 2
    // learned 5, a term "key 2 Gt 7" rules the node out.
    if (node.Join == StepColorJoin.All)
    {
      for (var t = node.TermStart; t < end; t++)
      {
        if (learned.TryGetValue(conditions[t].KeyIndex, out var value)
          && !Holds(conditions[t], value))
          return true;
      }

      return false;
    }

    // With Any, an empty term list is left alone. Otherwise every term must be on a learned key
    // and fail, since a term on an unknown key might still hold.
    if (node.TermCount == 0)
      return false;

    for (var t = node.TermStart; t < end; t++)
    {
      if (!learned.TryGetValue(conditions[t].KeyIndex, out var value) || Holds(conditions[t], value))
        return false;
    }

    return true;
  }

  /// <summary>
  /// keys maps a key index to its name; each node's terms sit contiguously in conditions.
  /// </summary>
  readonly string[] keys;
  readonly Node[] nodes;
  readonly Condition[] conditions;
  /// <summary>
  /// The a-prefixed arrays are indexed by leaf index and filled once in the constructor: the leaf's
  /// node position, its outside-shadowed flag, its subsumed mask (null when empty) and its
  /// may-hold-later flag.
  /// </summary>
  readonly int[] aNodeAt;
  readonly bool[] aNodeLive;
  readonly bool[][] aSubsumed;
  readonly bool[] aHoldsLater;
  readonly string key;
  readonly string name;
  readonly IReadOnlyList<Leaf> leaves;

  public string Key => key;

  public string Name => name;

  public IReadOnlyList<string> Keys => keys;

  public IReadOnlyList<Leaf> Leaves => leaves;

  public IReadOnlyDictionary<int, double> IdHues { get; }

  /// <summary>
  /// The keys treated as absent at compile time; empty when none.
  /// </summary>
  public IReadOnlySet<string> AbsentKeys { get; }

  /// <summary>
  /// What compilation left out or narrowed for the absent keys;
  /// <see cref="StepColorTreeSpecialization.None"/> when nothing.
  /// </summary>
  public StepColorTreeSpecialization Specialization { get; }

  /// <summary>
  /// <c>null</c> for a tree compiled without absent keys; otherwise the same tree compiled
  /// with every key present.
  /// </summary>
  readonly CompiledStepColorTree authoredSource;

  /// <summary>
  /// Falls back to this frame when it was compiled with every key present, so Authored never
  /// returns null.
  /// </summary>
  public CompiledStepColorTree Authored => authoredSource ?? this;

  /// <summary>
  /// Whether this compiled frame serves a shape with exactly that absence set.
  /// </summary>
  public bool IsCompiledFor(IReadOnlySet<string> absentKeys) =>
    absentKeys is not { Count: > 0 }
      ? AbsentKeys.Count == 0
      : ReferenceEquals(absentKeys, AbsentKeys) || AbsentKeys.SetEquals(absentKeys);

  /// <summary>
  /// Returns the Id of the leaf the walk stops at, or null when none holds. leafValue is the value
  /// at that leaf's ValueIndex, or NaN when nothing matches or the leaf has no value key.
  /// </summary>
  public int? Classify(ReadOnlySpan<double> values, out double leafValue) =>
    IdAt(Walk(values, null, out leafValue));

  /// <summary>
  /// Runs the same walk and appends one Visit for each node whose condition was evaluated, in
  /// evaluation order.
  /// </summary>
  internal int? Classify(ReadOnlySpan<double> values, List<Visit> visits, out double leafValue) =>
    IdAt(Walk(values, visits, out leafValue));

  int? IdAt(int nodeIndex) => nodeIndex >= 0 ? nodes[nodeIndex].Id : null;

  /// <summary>
  /// Returns the index of the first holding leaf in pre-order, or -1, skipping each failing node to
  /// its End. A holding group narrows the search to its own subtree, so the walk commits to it: if
  /// G(End 3) holds but its children A and B fail, the loop ends at 3 and the later sibling C is
  /// never tried.
  /// </summary>
  int Walk(ReadOnlySpan<double> values, List<Visit> visits, out double leafValue)
  {
    // Only the first keys.Length values are read; any extra values are ignored.
    if (values.Length < keys.Length)
    {
      throw new ArgumentException(
        $"Expected at least {keys.Length} values but got {values.Length}.", nameof(values));
    }

    leafValue = double.NaN;
    var i = 0;
    var end = nodes.Length;
    while (i < end)
    {
      ref readonly var node = ref nodes[i];
      var held = Holds(in node, values);
      visits?.Add(new Visit(node.Id, node.IsLeaf, held));
      if (!held)
      {
        i = node.End;
      }
      else
      {
        if (node.IsLeaf)
        {
          leafValue = node.ValueIndex >= 0 ? values[node.ValueIndex] : double.NaN;
          return i;
        }

        end = node.End;
        i++;
      }
    }

    return -1;
  }

  /// <summary>
  /// Finds the matching leaf as Classify does, then marks in holding the matched leaf and every
  /// later leaf that also holds. All slots are false when nothing matches.
  /// </summary>
  public int? FindHolding(ReadOnlySpan<double> values, Span<bool> holding, out double leafValue)
  {
    if (holding.Length < aNodeAt.Length)
    {
      throw new ArgumentException(
        $"Expected at least {aNodeAt.Length} slots but got {holding.Length}.", nameof(holding));
    }

    var found = Walk(values, null, out leafValue);
    holding.Slice(0, aNodeAt.Length).Clear();
    if (found < 0)
    {
      return null;
    }

    // The values are copied because a span cannot be captured by the lambda. This reader always
    // succeeds, so no leaf comes back Undecided.
    var snapshot = values.Slice(0, keys.Length).ToArray();
    var states = new Holding[aNodeAt.Length];
    ValueReader reader = (int keyIndex, out double value) =>
    {
      value = snapshot[keyIndex];
      return true;
    };
    FindHoldingAfter(nodes[found].LeafIndex, reader, states);
    for (var n = 0; n < states.Length; n++)
    {
      holding[n] = states[n] == Holding.Yes;
    }

    return nodes[found].Id;
  }

  /// <summary>
  /// A cheap check that lets callers skip FindHoldingAfter when only the given leaf could hold.
  /// True means a later leaf may hold, not that one does.
  /// </summary>
  public bool CanHoldAfter(int leafIndex) => aHoldsLater[leafIndex];

  /// <summary>
  /// The given leaf is set to Yes, and earlier leaves and unconditional later leaves stay No. Later
  /// conditional leaves the scan reaches get Yes, No or Undecided from values read through read;
  /// leaves under a failing, Shadowed or ruled-out node stay No. Unlike Walk, the scan neither
  /// stops at a match nor stays inside a holding group.
  /// </summary>
  public void FindHoldingAfter(int leafIndex, ValueReader read, Span<Holding> holding)
  {
    // The unsigned comparison rejects negative indices and too-large ones in one test.
    if ((uint)leafIndex >= (uint)aNodeAt.Length)
    {
      throw new ArgumentOutOfRangeException(
        nameof(leafIndex), leafIndex, $"Must be below {aNodeAt.Length}.");
    }

    ArgumentNullException.ThrowIfNull(read);
    if (holding.Length < aNodeAt.Length)
    {
      throw new ArgumentException(
        $"Expected at least {aNodeAt.Length} slots but got {holding.Length}.", nameof(holding));
    }

    holding.Slice(0, aNodeAt.Length).Clear();
    holding[leafIndex] = Holding.Yes;
    // When no later leaf may hold, the cleared slots are already the answer.
    if (!aHoldsLater[leafIndex])
    {
      return;
    }

    var subsumed = aSubsumed[leafIndex];
    var i = aNodeAt[leafIndex] + 1;
    while (i < nodes.Length)
    {
      ref readonly var node = ref nodes[i];
      if (node.Shadowed || subsumed is not null && subsumed[i])
      {
        i = node.End;
      }
      else if (node.IsLeaf)
      {
        if (!node.Unconditional)
        {
          holding[node.LeafIndex] = Holds(in node, read);
        }

        i++;
      }
      else
      {
        var state = Holds(in node, read);
        if (state == Holding.Yes)
        {
          i++;
        }
        else
        {
          // For an Undecided group, each reachable conditional leaf becomes Undecided without its
          // own condition being evaluated; under a No group the leaves stay No.
          if (state == Holding.Undecided)
          {
            for (var k = i + 1; k < node.End;)
            {
              if (nodes[k].Shadowed || subsumed is not null && subsumed[k])
              {
                k = nodes[k].End;
              }
              else
              {
                if (nodes[k].IsLeaf && !nodes[k].Unconditional)
                {
                  holding[nodes[k].LeafIndex] = Holding.Undecided;
                }

                k++;
              }
            }
          }

          i = node.End;
        }
      }
    }
  }

  /// <summary>
  /// A term whose key cannot be read is unknown. All is No at the first known failing term,
  /// otherwise Undecided if any term was unknown, otherwise Yes. Any is Yes at the first known
  /// holding term, otherwise Undecided or No in the same way. An empty All is Yes and an empty Any
  /// is No.
  /// </summary>
  Holding Holds(in Node node, ValueReader read)
  {
    if (node.Unconditional)
    {
      return Holding.Yes;
    }

    var end = node.TermStart + node.TermCount;
    var undecided = false;
    if (node.Join == StepColorJoin.All)
    {
      for (var t = node.TermStart; t < end; t++)
      {
        if (!read(conditions[t].KeyIndex, out var value))
        {
          undecided = true;
        }
        else if (!Holds(conditions[t], value))
        {
          return Holding.No;
        }
      }

      return undecided ? Holding.Undecided : Holding.Yes;
    }

    for (var t = node.TermStart; t < end; t++)
    {
      if (!read(conditions[t].KeyIndex, out var value))
      {
        undecided = true;
      }
      else if (Holds(conditions[t], value))
      {
        return Holding.Yes;
      }
    }

    return undecided ? Holding.Undecided : Holding.No;
  }

  /// <summary>
  /// The two-valued form used by Walk reads each term's value straight from the span by key index,
  /// and gives the same empty-list results as the three-valued form.
  /// </summary>
  bool Holds(in Node node, ReadOnlySpan<double> values)
  {
    if (node.Unconditional)
    {
      return true;
    }

    var end = node.TermStart + node.TermCount;
    if (node.Join == StepColorJoin.All)
    {
      for (var t = node.TermStart; t < end; t++)
      {
        if (!Holds(conditions[t], values[conditions[t].KeyIndex]))
          return false;
      }

      return true;
    }

    for (var t = node.TermStart; t < end; t++)
    {
      if (Holds(conditions[t], values[conditions[t].KeyIndex]))
        return true;
    }

    return false;
  }

  /// <summary>
  /// NaN marks a missing value. The ordered comparisons and Eq are false on NaN, Ne is made false
  /// on it explicitly, and HasValue and NoValue test for it. An unknown operator never holds.
  /// </summary>
  static bool Holds(in Condition term, double value)
  {
    return term.Op switch
    {
      StepColorOp.Gt => value > term.Threshold,
      StepColorOp.Ge => value >= term.Threshold,
      StepColorOp.Lt => value < term.Threshold,
      StepColorOp.Le => value <= term.Threshold,
      StepColorOp.Eq => value == term.Threshold,
      StepColorOp.Ne => !double.IsNaN(value) && value != term.Threshold,
      StepColorOp.HasValue => !double.IsNaN(value),
      StepColorOp.NoValue => double.IsNaN(value),
      _ => false,
    };
  }

  /// <summary>
  /// Authored semantic equality: same absent-key set, same key array, same condition values.
  /// </summary>
  public bool HasSameLogicAs(CompiledStepColorTree other)
  {
    if (other is null) return false;
    if (ReferenceEquals(this, other)) return true;
    // Compares the frames' own absent-key sets but the arrays of their every-key frames, so
    // specializations of one tree for different absent keys are unequal. Node equality covers
    // every field, including Id, End and Shadowed.
    var a = Authored;
    var b = other.Authored;
    return AbsentKeys.SetEquals(other.AbsentKeys)
      && a.keys.AsSpan().SequenceEqual(b.keys, StringComparer.Ordinal)
      && a.nodes.AsSpan().SequenceEqual(b.nodes)
      && a.conditions.AsSpan().SequenceEqual(b.conditions);
  }

  /// <summary>
  /// The declared hue in degrees wrapped to [0, 1), else the discrete hue of the id.
  /// </summary>
  public static double HueOf(double? hue_deg, int id)
  {
    // For example, -30 degrees gives (-30 + 360) % 360 / 360 ≈ 0.9167, and 720 gives 0. Null, NaN
    // or infinity fall back to the id's discrete hue.
    return hue_deg is { } hue && double.IsFinite(hue)
      ? (hue % 360 + 360) % 360 / 360
      : ColorUtil.GetDiscreteHue(id);
  }

  /// <summary>
  /// Returns null when the source is unreadable or any issue refuses compilation. With a non-empty
  /// absentKeys it first compiles the tree with every key present as the authored source. It then
  /// resolves absent-key terms as if they read NaN, omits nodes that can never hold, and gives
  /// leaves valued by an absent key no value.
  /// </summary>
  internal static CompiledStepColorTree Compile(
    StepColorTree tree,
    IReadOnlyList<StepColorTreeProblem> issues,
    IReadOnlySet<string> absentKeys = null)
  {
    if (tree.UnreadableSource is not null || issues.Any(i => i.Refuses))
    {
      return null;
    }

    var specializeAbsent = absentKeys is { Count: > 0 };
    var everyKeyFrame = specializeAbsent
      ? Compile(tree, issues)
      : null;

    // Ids come from the tree's id map, so node, leaf and hue entries share one id for each source
    // node.
    var ownerOf = tree.CreateIdMap().IdByNode;

    var keyIndexOf = new Dictionary<string, int>(StringComparer.Ordinal);
    var keys = new List<string>();

    var codeNodes = new List<Node>();
    var codeConditions = new List<Condition>();
    var codeLeaves = new List<Leaf>();
    var codeHues = new Dictionary<int, double>();
    var codeOmitted = new List<SpecializedNode>();
    var codeNarrowed = new List<SpecializedNode>();
    var codeValueless = new List<SpecializedNode>();

    // Key indices are assigned in first-use order across condition keys and value keys, which
    // fixes the order of Keys and of the values Classify expects.
    int KeyIndex(string keyName)
    {
      if (!keyIndexOf.TryGetValue(keyName, out var index))
      {
        index = keys.Count;
        keyIndexOf.Add(keyName, index);
        keys.Add(keyName);
      }

      return index;
    }

    // Records the node and, recursively, every non-null descendant as omitted; none of them is
    // added to the arrays.
    void Omit(StepColorNode node)
    {
      codeOmitted.Add(new SpecializedNode(ownerOf[node], node.Name, node is StepColorLeaf));
      if (node is StepColorGroup group)
      {
        foreach (var child in (group.Children ?? []).Where(c => c is not null))
        {
          Omit(child);
        }
      }
    }

    // Appends siblings in order, each node before its children. shadowed turns true after an
    // unconditional sibling and is stored on every later one. After a sibling whose condition
    // resolves to Always, later unconditional siblings are omitted. sameSteps holds the join and
    // terms of earlier conditional leaf siblings since the last unconditional one.
    void Build(IEnumerable<StepColorNode> siblings)
    {
      var sameSteps = new List<(StepColorJoin Join, IReadOnlyList<StepColorTerm> Terms, int Id)>();
      var shadowed = false;
      var alwaysSeen = false;
      foreach (var node in siblings.Where(n => n is not null))
      {
        var unconditional = node.When is null;
        var when = NodeCondition(node.When, specializeAbsent ? absentKeys : null, out var fate);
        // An omitted unconditional sibling still shadows the siblings after it, as a kept one
        // would.
        if (fate == NodeFate.Never || unconditional && alwaysSeen)
        {
          Omit(node);
          if (unconditional)
          {
            shadowed = true;
            sameSteps.Clear();
          }

          continue;
        }

        if (fate is NodeFate.Kept or NodeFate.Always)
        {
          codeNarrowed.Add(new SpecializedNode(ownerOf[node], node.Name, node is StepColorLeaf, fate == NodeFate.Always));
        }

        var nodeIndex = codeNodes.Count;
        var termStart = codeConditions.Count;
        var join = when?.Join ?? StepColorJoin.All;
        if (!unconditional)
        {
          // Terms are appended before recursing, so each node's terms are contiguous and come
          // before its children's terms.
          foreach (var term in when.Terms ?? [])
          {
            codeConditions.Add(new Condition(KeyIndex(term.Key), term.Op, term.Threshold));
          }
        }

        var termCount = codeConditions.Count - termStart;
        var leaf = node as StepColorLeaf;
        var valueKey = string.IsNullOrEmpty(leaf?.ValueKey) ? null : leaf.ValueKey;
        // A leaf whose value key is absent keeps its condition but loses its value, so its
        // leafValue is NaN.
        if (valueKey is not null && specializeAbsent && absentKeys.Contains(valueKey))
        {
          codeValueless.Add(new SpecializedNode(ownerOf[node], node.Name, IsLeaf: true));
          valueKey = null;
        }

        var valueIndex = valueKey is null ? -1 : KeyIndex(valueKey);
        // The placeholder reserves the node's pre-order slot; the real Node is written after the
        // children are built, when codeNodes.Count gives End.
        codeNodes.Add(default);
        var leafIndex = leaf is not null ? codeLeaves.Count : -1;
        if (leaf is not null)
        {
          var hue = HueOf(leaf.Hue_deg, ownerOf[node]);
          var terms = when?.Terms ?? [];
          int? sameStepsAsId = null;
          if (!unconditional)
          {
            // A conditional leaf whose join and terms match an earlier sibling's gets that
            // sibling's id as SameStepsAsId. Only the first leaf of such a match is added to
            // sameSteps.
            var match = sameSteps.FindIndex(s => s.Join == join && s.Terms.SequenceEqual(terms));
            if (match >= 0)
            {
              sameStepsAsId = sameSteps[match].Id;
            }
          }

          codeLeaves.Add(new Leaf(ownerOf[node], leaf.Name, 0, hue, valueKey, valueIndex, leaf.ShortName, sameStepsAsId));
          if (!unconditional && sameStepsAsId is null)
          {
            sameSteps.Add((join, terms, ownerOf[node]));
          }

          codeHues[ownerOf[node]] = hue;
        }
        else
        {
          Build(((StepColorGroup)node).Children ?? []);
        }

        codeNodes[nodeIndex] = new Node(
          ownerOf[node], leaf is not null, unconditional, join,
          termStart, termCount, codeNodes.Count, valueIndex, leafIndex, shadowed);
        shadowed |= unconditional;
        alwaysSeen |= fate == NodeFate.Always;
        if (unconditional)
        {
          sameSteps.Clear();
        }
      }
    }

    Build(tree.Nodes ?? []);

    // Lanes count down from the last leaf: with three leaves, the first gets lane 2 and the last
    // lane 0.
    var leafArray = codeLeaves
      .Select((leaf, index) => leaf with
      {
        Lane = codeLeaves.Count - 1 - index,
      })
      .ToArray();

    var specialization = codeOmitted.Count == 0
      && codeNarrowed.Count == 0
      && codeValueless.Count == 0
      ? StepColorTreeSpecialization.None
      : new StepColorTreeSpecialization(codeOmitted, codeNarrowed, codeValueless);

    // An empty or null name falls back to the key. The absent-key set is copied with ordinal
    // comparison, and frames without absent keys share NoKeys.
    var result = new CompiledStepColorTree(
      tree.Key,
      string.IsNullOrEmpty(tree.Name) ? tree.Key : tree.Name,
      keys.ToArray(),
      codeNodes.ToArray(),
      codeConditions.ToArray(),
      leafArray,
      codeHues,
      specializeAbsent ? new HashSet<string>(absentKeys, StringComparer.Ordinal) : NoKeys,
      specialization,
      everyKeyFrame);

    return result;
  }

  /// <summary>
  /// Resolves a condition as if each key in aValueless read NaN, setting aFate to Condition
  /// (unchanged), Kept (absent terms dropped), Always or Never. With All, any absent-key term other
  /// than NoValue fails on NaN, making the node Never. Otherwise those NoValue terms hold and are
  /// dropped: All[a Eq 1, b NoValue] with b absent becomes All[a Eq 1], Kept.
  /// </summary>
  static StepColorCondition NodeCondition(StepColorCondition when, IReadOnlySet<string> aValueless, out NodeFate aFate)
  {
    aFate = NodeFate.Condition;

    if (when is null || aValueless is null || aValueless.Count == 0)
    {
      return when;
    }

    var terms = when.Terms ?? [];
    if (!terms.Any(t => aValueless.Contains(t.Key)))
    {
      return when;
    }

    var kept = terms.Where(t => !aValueless.Contains(t.Key)).ToList();

    if (when.Join == StepColorJoin.All)
    {
      if (terms.Any(t => aValueless.Contains(t.Key) && t.Op != StepColorOp.NoValue))
      {
        aFate = NodeFate.Never;
        return null;
      }

      aFate = kept.Count == 0 ? NodeFate.Always : NodeFate.Kept;
      return new StepColorCondition { Join = StepColorJoin.All, Terms = kept };
    }

    // With Any, the terms on present keys remain unless an absent-key term is NoValue.
    if (kept.Count > 0 && !terms.Any(t => aValueless.Contains(t.Key) && t.Op == StepColorOp.NoValue))
    {
      // In Any, absent-key terms other than NoValue are false on NaN and can be dropped: Any[a Gt
      // 5, b Gt 2] with b absent becomes Any[a Gt 5].
      aFate = NodeFate.Kept;
      return new StepColorCondition { Join = StepColorJoin.Any, Terms = kept };
    }

    // Any NoValue on an absent key makes the node always hold, written as All with no terms.
    if (terms.Any(t => t.Op == StepColorOp.NoValue))
    {
      // At this point either every term is on an absent key or some absent-key term is NoValue. So
      // a NoValue term found here is on an absent key and holds on NaN, as in Any[a Gt 5, b
      // NoValue] with b absent.
      aFate = NodeFate.Always;
      return new StepColorCondition
      {
        Join = StepColorJoin.All,
        Terms = [],
      };
    }

    // Every term is on an absent key and none is NoValue, so no term can hold.
    aFate = NodeFate.Never;
    return null;
  }

  static readonly IReadOnlySet<string> NoKeys = new HashSet<string>(StringComparer.Ordinal);

  /// <summary>
  /// Compile sets Lane after building; ValueIndex is -1 without a value key. SameStepsAsId is the
  /// id of an earlier sibling leaf with the same join and terms.
  /// </summary>
  public sealed record Leaf(
    int Id, string Name, int Lane, double Hue, string ValueKey, int ValueIndex,
    string ShortName = null, int? SameStepsAsId = null);

  /// <summary>
  /// Held is the node's condition result, not whether the walk ended at that node.
  /// </summary>
  public readonly record struct Visit(int Id, bool IsLeaf, bool Held);

  /// <summary>
  /// KeyIndex indexes both Keys and the values span.
  /// </summary>
  private readonly record struct Condition(int KeyIndex, StepColorOp Op, double Threshold);

  /// <summary>
  /// End is one past the node's subtree, and TermStart and TermCount select its terms in
  /// conditions. LeafIndex is -1 for groups and ValueIndex -1 without a value key. Shadowed means
  /// an earlier unconditional sibling exists.
  /// </summary>
  private readonly record struct Node(
    int Id, bool IsLeaf, bool Unconditional, StepColorJoin Join,
    int TermStart, int TermCount, int End, int ValueIndex, int LeafIndex, bool Shadowed);

  /// <summary>
  /// HoldsAlways is set on narrowed nodes whose condition resolved to always hold.
  /// </summary>
  public sealed record SpecializedNode(int Id, string Name, bool IsLeaf, bool HoldsAlways = false);

  /// <param name="Omitted">Nodes left out of the compiled tree.</param>
  /// <param name="Narrowed">Nodes whose condition lost its terms on absent keys.</param>
  /// <param name="Valueless">Leaves whose value key is absent.</param>
  public sealed record StepColorTreeSpecialization(
    IReadOnlyList<SpecializedNode> Omitted,
    IReadOnlyList<SpecializedNode> Narrowed,
    IReadOnlyList<SpecializedNode> Valueless)
  {
    /// <summary>
    /// Whether nothing was specialized.
    /// </summary>
    public bool IsEmpty => Omitted.Count == 0 && Narrowed.Count == 0 && Valueless.Count == 0;

    /// <summary>
    /// Compile returns this shared instance when none of the three lists has entries.
    /// </summary>
    public static readonly StepColorTreeSpecialization None =
      new(Array.Empty<SpecializedNode>(), Array.Empty<SpecializedNode>(), Array.Empty<SpecializedNode>());
  }

  /// <summary>
  /// Never makes Build omit the node; Kept or Always makes Build record it as narrowed.
  /// </summary>
  private enum NodeFate : byte
  {
    Condition = 0,
    Kept = 1,
    Always = 2,
    Never = 3,
  }

  /// <summary>
  /// Undecided means some term's value could not be read and the known terms did not settle the
  /// result.
  /// </summary>
  public enum Holding : byte
  {
    No = 0,
    Yes = 1,
    Undecided = 2,
  }

  /// <summary>
  /// Returning false marks the key's value as unknown, which Holds turns into Undecided instead of
  /// reading value.
  /// </summary>
  public delegate bool ValueReader(int keyIndex, out double value);
}

/*
 * Holds a colouring condition tree of groups and leaves and moves it to and from XML. The XElement
 * constructor reads strictly: any unexpected element or unparsable value keeps a verbatim copy
 * instead of nodes, while recoverable id faults are repaired by FixupIds and recorded in
 * LoadProblems. FindProblems inspects the live tree without changing it. MakeXmlSource writes ids
 * taken from CreateIdMap, so nodes with id 0 get numbers only in the output. VisitNodes supplies
 * the depth-first order and path text that id repair, checking, renaming and writing all share.
 */
using Hi.Common.XmlUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Hi.MachiningProcs
{
    /// <summary>
    /// 色分け条件木
    /// </summary>
    /// <remarks>
    /// 根列は<see cref="StepColorNode"/>のリストで、<see cref="StepColorGroup"/>は子を持ち、<see cref="StepColorLeaf"/>は色を持つ。
    /// 各ノードのidは1以上<c>1048576</c>未満である。
    /// </remarks>
    public class StepColorTree : IMakeXmlSource
    {
        /// <summary>
        /// Valid node ids run from 1 up to this value minus one, the same bound as
        /// StepColorNode.IdLimit; 0 marks an unset id.
        /// </summary>
        const int IdDomain = 1048576;
        string key;
        string name;
        /// <summary>
        /// Starts at 1 so a fresh tree hands out ids from the bottom of the valid range.
        /// </summary>
        int nextId = 1;
        List<StepColorNode> nodes = new();
        /// <summary>
        /// When set, the tree counts as unreadable: nodes stay empty, FindProblems reports only
        /// this, and MakeXmlSource writes this copy back.
        /// </summary>
        XElement? unreadableSource;
        IReadOnlyList<StepColorTreeProblem> loadProblems = [];
        /// <summary>
        /// 要素名
        /// </summary>
        public static string XName => AttributeNames.StepColorTree;
        /// <summary>
        /// 空の木を生成する
        /// </summary>
        public StepColorTree()
        {
        }
        /// <summary>
        /// XML要素から木を生成する。読めない子要素があれば、元の要素のコピーを<see cref="UnreadableSource"/>に保持する。
        /// </summary>
        /// <param name="src">XML要素</param>
        public StepColorTree(XElement src)
        {
            // A null element leaves an empty tree with NextId 1 and no load problems.
            if (src == null) return;
            Key = (string)src.Attribute(AttributeNames.StepColorKey);
            Name = (string)src.Attribute(AttributeNames.StepColorMemo);
            var readNodes = new List<StepColorNode>();
            // Nodes are read into a separate list so a failure partway leaves Nodes empty rather
            // than half filled.
            if (!TryReadNodes(src, readNodes))
            {
                // The deep copy is detached from the caller's document; key and name stay read,
                // but NextId and ids are not repaired on this path.
                UnreadableSource = new XElement(src);
                return;
            }
            Nodes = readNodes;
            var problems = new List<StepColorTreeProblem>();
            var nextIdText = (string)src.Attribute(AttributeNames.StepColorNextId);
            int readNextId = 0;
            // Absent, unparsable or below-1 text gives NextIdMissing, and a value of IdDomain or
            // more gives IdExhausted; e.g. "0" counts as missing and "2000000" as exhausted.
            string? nextIdProblem = !(nextIdText != null && int.TryParse(nextIdText, NumberStyles.Integer, CultureInfo.InvariantCulture, out readNextId) && readNextId >= 1)
                ? XmlProblemMessages.NextIdMissing
                : readNextId >= IdDomain ? XmlProblemMessages.IdExhausted : null;
            // The 0 set on a problem is only temporary, since FixupIds replaces it with one above
            // the largest valid id.
            NextId = nextIdProblem == null ? readNextId : 0;
            // Must run after Nodes is set, because FixupIds walks the tree through VisitNodes.
            FixupIds(nextIdProblem, problems);
            LoadProblems = problems;
        }
        #region プロパティ
        /// <summary>
        /// 色分け条件集のキー
        /// </summary>
        public string? Key { get => key; set => key = value; }
        /// <summary>
        /// メモ
        /// </summary>
        public string? Name { get => name; set => name = value; }
        /// <summary>
        /// 次に払い出すid
        /// </summary>
        public int NextId { get => nextId; set => nextId = value; }
        /// <summary>
        /// 木の根列
        /// </summary>
        public List<StepColorNode> Nodes { get => nodes; set => nodes = value; }
        /// <summary>
        /// 読めなかった要素の、そのままのコピー
        /// </summary>
        public XElement? UnreadableSource { get => unreadableSource; private set => unreadableSource = value; }
        /// <summary>
        /// 読み込み時の問題
        /// </summary>
        public IReadOnlyList<StepColorTreeProblem> LoadProblems { get => loadProblems; private set => loadProblems = value; }
        #endregion
        #region XML読込
        static bool TryReadNodes(XElement parent, List<StepColorNode> readNodes)
        {
            // Declared outside the loop because TryToDouble takes it by ref; each leaf uses it
            // only right after a successful parse.
            double hue = default;
            foreach (var element in parent.Elements())
            {
                StepColorNode node;
                if (element.Name == AttributeNames.StepColorLeaf)
                {
                    var leaf = new StepColorLeaf
                    {
                        ShortName = (string)element.Attribute(AttributeNames.StepColorShortName),
                        ValueKey = (string)element.Attribute(AttributeNames.StepColorValueFrom),
                    };
                    var hueText = (string)element.Attribute(AttributeNames.StepColorHueDeg);
                    if (hueText != null)
                    {
                        // An unparsable hue rejects the whole document, not just this leaf.
                        if (!XmlUtil.TryToDouble(hueText, ref hue)) return false;
                        leaf.Hue_deg = hue;
                    }
                    // A leaf may hold only its When element; any other child makes the tree
                    // unreadable.
                    if (element.Elements().Any(e => e.Name != AttributeNames.StepColorCondition)) return false;
                    node = leaf;
                }
                else if (element.Name == AttributeNames.StepColorGroup)
                {
                    var group = new StepColorGroup();
                    // Recursion reads the group's children straight into its own list, and a
                    // failure anywhere below fails the whole read.
                    if (!TryReadNodes(element, group.Children)) return false;
                    node = group;
                }
                else
                {
                    // A When directly under a group is that group's own condition, read further
                    // down, so it is skipped here; under any parent that is not a group, an
                    // unknown element fails the read.
                    if (element.Name == AttributeNames.StepColorCondition && parent.Name == AttributeNames.StepColorGroup) continue;
                    return false;
                }
                var idText = (string)element.Attribute(AttributeNames.StepColorId);
                // A missing id attribute leaves Id at 0, which FixupIds later reports and
                // renumbers; a non-integer id fails the read.
                if (idText != null)
                {
                    if (!int.TryParse(idText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return false;
                    node.Id = id;
                }
                node.Name = (string)element.Attribute(AttributeNames.StepColorMemo);
                var conditions = element.Elements(AttributeNames.StepColorCondition).ToList();
                // More than one When on a node fails the read.
                if (conditions.Count > 1) return false;
                if (conditions.Count == 1)
                {
                    if (!TryReadCondition(conditions[0], out var condition)) return false;
                    node.When = condition;
                }
                readNodes.Add(node);
            }
            return true;
        }
        static bool TryReadCondition(XElement element, out StepColorCondition condition)
        {
            condition = new StepColorCondition();
            var joinText = (string)element.Attribute(AttributeNames.StepColorJoin);
            if (joinText != null)
            {
                // Enum.IsDefined with a string matches declared names exactly, so numeric or
                // differently cased text fails; an absent Join keeps the enum default.
                if (!Enum.IsDefined(typeof(StepColorJoin), joinText)) return false;
                condition.Join = Enum.Parse<StepColorJoin>(joinText);
            }
            foreach (var termElement in element.Elements())
            {
                if (termElement.Name != AttributeNames.StepColorTerm) return false;
                var opText = (string)termElement.Attribute(AttributeNames.StepColorOp);
                // Op is required on every term, while Key may be absent and stays null for
                // FindProblems to report.
                if (opText == null || !Enum.IsDefined(typeof(StepColorOp), opText)) return false;
                var op = Enum.Parse<StepColorOp>(opText);
                // NaN means no threshold, the same convention the writer uses when it omits the
                // attribute.
                var threshold = double.NaN;
                var thresholdText = (string)termElement.Attribute(AttributeNames.StepColorThreshold);
                if (thresholdText != null && !XmlUtil.TryToDouble(thresholdText, ref threshold)) return false;
                condition.Terms.Add(new StepColorTerm((string)termElement.Attribute(AttributeNames.StepColorKey), op, threshold));
            }
            return true;
        }
        #endregion
        /// <summary>
        /// 木の葉を木順に取得する
        /// </summary>
        /// <returns>木順に並んだ葉</returns>
        public IEnumerable<StepColorLeaf> GetLeaves() => VisitNodes().Select(v => v.Node).OfType<StepColorLeaf>();
        /// <summary>
        /// 条件と葉が参照する属性キーを、参照順、重複なしで取得する
        /// </summary>
        public IReadOnlyList<string> GetReferencedKeys()
        {
            // Keys come in first-reference order over the tree walk; within one node, term keys
            // precede the leaf's ValueKey, and null or empty keys are skipped.
            var keys = new List<string>();
            // Ordinal comparison, so keys that differ only by case count as distinct.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                foreach (var t in node.When?.Terms ?? [])
                {
                    if (!string.IsNullOrEmpty(t?.Key) && seen.Add(t.Key)) keys.Add(t.Key);
                }
                if (node is StepColorLeaf leaf && leaf.ValueKey is { Length: > 0 } valueKey && seen.Add(valueKey)) keys.Add(valueKey);
            }
            return keys;
        }
        /// <summary>
        /// 属性キーを別名へ書き換えた木
        /// </summary>
        /// <remarks>
        /// <paramref name="oldKey"/>を参照していない木では<c>this</c>を返す。参照している木では複製を書き換えて返す。
        /// </remarks>
        /// <param name="oldKey">書き換え前のキー</param>
        /// <param name="newKey">書き換え後のキー</param>
        /// <returns>書き換えた木</returns>
        public StepColorTree WithKeyRenamed(string oldKey, string newKey)
        {
            // Because nothing is copied here, reference equality with the input shows that no
            // rename happened; an unreadable tree has no keys and always lands here.
            if (string.IsNullOrEmpty(oldKey) || !GetReferencedKeys().Contains(oldKey, StringComparer.Ordinal)) return this;
            // The XML round trip gives independent nodes, so the rewrite below leaves this tree
            // untouched; nodes with id 0 receive fixed ids in the clone.
            var clone = Clone();
            // The clone's own load problems come from freshly written XML, so the problems found
            // when this tree was loaded are carried over when there are any.
            if (loadProblems.Count > 0) clone.LoadProblems = loadProblems;
            foreach (var v in clone.VisitNodes())
            {
                var node = v.Node;
                // Terms are records, so matching ones are replaced by copies with the new key and
                // the list is rebuilt rather than edited in place.
                if (node.When is not null) node.When.Terms = [.. node.When.Terms.Select(t => t?.Key == oldKey ? t with { Key = newKey } : t)];
                if (node is StepColorLeaf leaf && leaf.ValueKey == oldKey) leaf.ValueKey = newKey;
            }
            return clone;
        }
        /// <summary>
        /// XMLを経由した複製
        /// </summary>
        /// <returns>複製</returns>
        public StepColorTree Clone() => new(MakeXmlSource(null, null, false));
        #region 情報
        /// <summary>
        /// 不整合を木順で全て取得する
        /// </summary>
        /// <returns>不整合の一覧</returns>
        public IReadOnlyList<StepColorTreeProblem> FindProblems()
        {
            var problems = new List<StepColorTreeProblem>();
            // An unreadable tree has no nodes to inspect, so this single entry is the whole
            // report.
            if (unreadableSource is not null)
            {
                problems.Add(new(XmlProblemMessages.UnreadableSource, string.Empty, true));
                return problems;
            }
            if (string.IsNullOrEmpty(key)) problems.Add(new(XmlProblemMessages.MissingKey, string.Empty, true));
            if (nextId >= IdDomain) problems.Add(new(XmlProblemMessages.IdExhausted, string.Empty, false));
            // Uses the provisional ids from CreateIdMap, so nodes with id 0 count as valid here;
            // only stored ids that are out of range or repeated get reported.
            var idMap = CreateIdMap().IdByNode;
            var assignedIds = new HashSet<int>();
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                var path = v.Path;
                var id = idMap[node];
                // The first node in tree order holding an id passes and every later holder is
                // reported as duplicated; out-of-range ids never enter the set.
                if (id is < 1 or >= IdDomain) problems.Add(new(XmlProblemMessages.IdOutOfDomain, path, true));
                else if (!assignedIds.Add(id)) problems.Add(new(XmlProblemMessages.IdDuplicated, path, true));
                if (node.When is { } when)
                {
                    var terms = when.Terms ?? [];
                    // An empty When is accepted at read time and only reported here.
                    if (terms.Count == 0) problems.Add(new(XmlProblemMessages.NoTerms, path + AttributeNames.StepColorConditionPath, false));
                    for (var i = 0; i < terms.Count; i++)
                    {
                        var termPath = $"{path}{AttributeNames.StepColorTermPath}{i}{AttributeNames.StepColorPathIndexClose}";
                        // A missing key is reported instead of the threshold check; only operators
                        // other than HasValue and NoValue need a threshold, and NaN counts as
                        // absent.
                        if (string.IsNullOrEmpty(terms[i]?.Key)) problems.Add(new(XmlProblemMessages.MissingTermKey, termPath, true));
                        else if (terms[i].NeedsThreshold() && double.IsNaN(terms[i].Threshold)) problems.Add(new(XmlProblemMessages.ThresholdMissing, termPath, true));
                    }
                }
                // The negated range test also catches NaN, which fails both comparisons; e.g. 360
                // passes while 360.5 and -1 are reported.
                if (node is StepColorLeaf leaf && leaf.Hue_deg is { } hue && !(hue >= 0 && hue <= 360))
                    problems.Add(new(XmlProblemMessages.HueOutOfRange, path, false));
                if (node is StepColorGroup group)
                {
                    // Null children are dropped before both checks so the indices match the paths
                    // VisitNodes builds.
                    var children = (group.Children ?? []).Where(c => c is not null).ToList();
                    if (children.Count == 0) problems.Add(new(XmlProblemMessages.GroupHasNoChildren, path, false));
                    else CheckMoreIncludeSiblings(children, path, path + AttributeNames.StepColorGroupPath, problems);
                }
            }
            // Root siblings get the same OTHERWISE check after the walk, with an empty parent
            // path.
            CheckMoreIncludeSiblings((Nodes ?? []).Where(n => n is not null).ToList(), string.Empty, AttributeNames.StepColorTreePath, problems);
            return problems;
        }
        /// <summary>
        /// 兄弟列で、条件の無い兄弟が無ければそれを、あれば最初のものより後ろの兄弟を不整合として加える
        /// </summary>
        static void CheckMoreIncludeSiblings(List<StepColorNode> nodes, string parentPath, string pathPrefix, List<StepColorTreeProblem> problems)
        {
            // Example: siblings [When, OTHERWISE, When, OTHERWISE] give firstMore 1, so indices 2
            // and 3 are reported; [When, When] reports NoSliceStarting once at the parent.
            var firstMore = nodes.FindIndex(n => n.When is null);
            if (firstMore < 0)
            {
                problems.Add(new(XmlProblemMessages.NoSliceStarting, parentPath, false));
                return;
            }
            for (var i = firstMore + 1; i < nodes.Count; i++)
                problems.Add(new(XmlProblemMessages.LaterSiblingOverrides, $"{pathPrefix}{AttributeNames.StepColorPathIndexOpen}{i}{AttributeNames.StepColorPathIndexClose}", false));
        }
        #endregion
        #region id
        /// <summary>
        /// 読み込んだidを修復する。次のidを既存のidより大きくし、未設定・範囲外・重複のidを振り直す。
        /// </summary>
        /// <param name="attribute">次のidの読み込みで生じた問題。無ければ<c>null</c></param>
        /// <param name="problems">見つかった不整合の書き足し先</param>
        void FixupIds(string? attribute, List<StepColorTreeProblem> problems)
        {
            // Only ids in the valid range count toward the maximum; 0, negative and too-large ids
            // are ignored.
            var maxId = 0;
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                if (node.Id is >= 1 and < IdDomain) maxId = Math.Max(maxId, node.Id);
            }
            // A bad or missing NextId attribute is replaced by max+1, and the problem found by the
            // constructor is recorded here.
            if (attribute is not null)
            {
                NextId = maxId + 1;
                problems.Add(new(attribute, string.Empty, false));
            }
            else if (NextId <= maxId)
            {
                // A stored NextId at or below an existing id would hand out a duplicate, so it is
                // raised.
                NextId = maxId + 1;
                problems.Add(new(XmlProblemMessages.NextIdTooSmall, string.Empty, false));
            }
            // In tree order, the first holder of each valid id keeps it and every other node takes
            // NextId, which then advances. Example: ids [3, 3, 0] with NextId 2 raise NextId to 4;
            // the second 3 becomes 4, the 0 becomes 5, and NextId ends at 6.
            var assignedIds = new HashSet<int>();
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                var path = v.Path;
                string? message;
                // Id 0 is tested first because it is also below 1 and would otherwise be reported
                // as out of range.
                if (node.Id == 0)
                {
                    message = XmlProblemMessages.IdMissing;
                }
                else if (node.Id is < 1 or >= IdDomain)
                {
                    message = XmlProblemMessages.IdOutOfDomain;
                }
                else
                {
                    if (assignedIds.Add(node.Id)) continue;
                    message = XmlProblemMessages.IdDuplicated;
                }
                node.Id = NextId++;
                problems.Add(new(message, path, false));
            }
        }
        /// <summary>
        /// 各ノードのidの対応表と、次に払い出すidを得る。id未設定のノードには木順に新しいidを割り当てる。
        /// </summary>
        internal (IReadOnlyDictionary<StepColorNode, int> IdByNode, int NextId) CreateIdMap()
        {
            // Keys compare by reference, so a node is found only as the same object walked below.
            var idByNode = new Dictionary<StepColorNode, int>(ReferenceEqualityComparer.Instance);
            // Starts from NextId when it is valid, else 1, then rises above every valid stored id.
            // E.g. NextId 2 with stored ids 5, 0, 0 gives the id-0 nodes 6 and 7 and returns 8.
            var nextId = NextId is >= 1 and < IdDomain ? NextId : 1;
            // 既存の有効なidより大きい番号から払い出す。
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                if (node.Id is >= 1 and < IdDomain) nextId = Math.Max(nextId, node.Id + 1);
            }
            // id未設定のノードに番号を割り当てる。
            foreach (var v in VisitNodes())
            {
                var node = v.Node;
                // Nonzero ids pass through even when out of range or repeated, and no node's Id is
                // changed; FindProblems reports those cases.
                idByNode[node] = node.Id == 0 ? nextId++ : node.Id;
            }
            return (idByNode, nextId);
        }
        #endregion
        #region XML生成
        public XElement MakeXmlSource(string? baseDirectory, string? relFile, bool exhibitionOnly)
        {
            // An unreadable tree writes back a fresh copy of its stored element, so that content
            // survives a save.
            if (unreadableSource is not null) return new(unreadableSource);
            // Ids and the written NextId come from one map, so a reload sees NextId above every
            // valid stored id and every id assigned here.
            var (idByNode, nextId) = CreateIdMap();
            // Key is always written, as an empty string when null; the memo appears only when Name
            // is not null, and null roots are left out.
            return new(XName,
                new XAttribute(AttributeNames.StepColorKey, StepVariable.ReplaceInvalidXmlChars(key) ?? string.Empty),
                name is null ? null : new XAttribute(AttributeNames.StepColorMemo, StepVariable.ReplaceInvalidXmlChars(name)),
                new XAttribute(AttributeNames.StepColorNextId, XmlConvert.ToString(nextId)),
                (Nodes ?? []).Where(n => n is not null).Select(n => MakeXmlSource(n, idByNode)));
        }
        /// <summary>
        /// ノード1つ分の要素を生成する
        /// </summary>
        static XElement MakeXmlSource(StepColorNode node, IReadOnlyDictionary<StepColorNode, int> idByNode)
        {
            // Any node that is not a leaf is written as a group element and cast to StepColorGroup
            // for its children.
            var isLeaf = node is StepColorLeaf;
            return new(isLeaf ? AttributeNames.StepColorLeaf : AttributeNames.StepColorGroup,
                new XAttribute(AttributeNames.StepColorId, XmlConvert.ToString(idByNode[node])),
                node.Name is null ? null : new XAttribute(AttributeNames.StepColorMemo, StepVariable.ReplaceInvalidXmlChars(node.Name)),
                string.IsNullOrEmpty((node as StepColorLeaf)?.ShortName) ? null : new XAttribute(AttributeNames.StepColorShortName, StepVariable.ReplaceInvalidXmlChars((node as StepColorLeaf)?.ShortName)),
                (node as StepColorLeaf)?.Hue_deg is { } hue ? new XAttribute(AttributeNames.StepColorHueDeg, XmlConvert.ToString(hue)) : null,
                string.IsNullOrEmpty((node as StepColorLeaf)?.ValueKey) ? null : new XAttribute(AttributeNames.StepColorValueFrom, StepVariable.ReplaceInvalidXmlChars((node as StepColorLeaf)?.ValueKey)),
                node.When is null ? null : MakeXmlSource(node.When),
                isLeaf ? null : ((StepColorGroup)node).Children?.Where(c => c is not null).Select(c => MakeXmlSource(c, idByNode)));
        }
        /// <summary>
        /// Join is always written, even at its default, and null terms are skipped; a null key
        /// becomes an empty string, which FindProblems reports as missing after reloading.
        /// </summary>
        static XElement MakeXmlSource(StepColorCondition cond) =>
            new(AttributeNames.StepColorCondition,
                new XAttribute(AttributeNames.StepColorJoin, cond.Join),
                (cond.Terms ?? []).Where(t => t is not null).Select(t => new XElement(AttributeNames.StepColorTerm,
                    new XAttribute(AttributeNames.StepColorKey, StepVariable.ReplaceInvalidXmlChars(t.Key) ?? string.Empty),
                    new XAttribute(AttributeNames.StepColorOp, t.Op),
                    // しきい値がNaNなら属性を書かない。
                    double.IsNaN(t.Threshold) ? null : new XAttribute(AttributeNames.StepColorThreshold, XmlConvert.ToString(t.Threshold)))));
        #endregion
        #region Compile
        /// <summary>
        /// 分類用にコンパイルする
        /// </summary>
        /// <returns>コンパイルした木</returns>
        public CompiledStepColorTree Compile()
            => CompiledStepColorTree.Compile(this, FindProblems(), null);
        /// <summary>
        /// 存在しない属性キーを指定して、分類用にコンパイルする
        /// </summary>
        /// <param name="absentKeys">存在しない属性キー</param>
        /// <returns>コンパイルした木</returns>
        public CompiledStepColorTree Compile(IReadOnlySet<string> absentKeys)
            => CompiledStepColorTree.Compile(this, FindProblems(), absentKeys);
        /// <summary>
        /// 根列から深さ優先の木順に、ノードとそのパスを列挙する
        /// </summary>
        internal IEnumerable<(StepColorNode Node, string Path)> VisitNodes()
        {
            // An explicit stack gives a depth-first pre-order walk without recursion; the walk is
            // lazy, so a group's children are pushed only after the group is yielded.
            var stack = new Stack<(StepColorNode Node, string Path)>();
            // 兄弟を逆順に積み、先頭から取り出されるようにする。
            void PushSiblings(IEnumerable<StepColorNode> siblings, string parentPath)
            {
                // Indices count only non-null siblings, so a path index matches the position used
                // by the sibling checks in FindProblems.
                var items = siblings.Where(n => n is not null).Select((n, i) => (n, $"{parentPath}{AttributeNames.StepColorPathIndexOpen}{i}{AttributeNames.StepColorPathIndexClose}")).ToList();
                for (var i = items.Count - 1; i >= 0; i--) stack.Push(items[i]);
            }
            PushSiblings(Nodes ?? [], AttributeNames.StepColorTreePath);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                yield return current;
                // A child path extends its group's path with the group marker and its own index,
                // so each path traces the route from the root.
                if (current.Node is StepColorGroup group) PushSiblings(group.Children ?? [], current.Path + AttributeNames.StepColorGroupPath);
            }
        }
        #endregion
    }
}

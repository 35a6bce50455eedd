/*
 * Holds a named step color tree together with its compiled form, and can recompile that form when
 * the key set returned by the optional callback changes. The tree and the compiled entry are read
 * and written through Volatile, and the Compiled getter installs a new entry with a
 * compare-exchange. As a result, readers on other threads see one whole entry, old or new. Update
 * replaces both the tree and the entry outright, and the stored keys start as the compiled form's
 * AbsentKeys.
 */
namespace Hi.MachiningProcs {
    internal sealed class NamedStepColorTree {
        private Hi.MachiningProcs.StepColorTree tree;
        private CompiledEntry? compiled;
        private readonly Func<IReadOnlySet<string>>? availableKeys;
        private readonly string name;

        public NamedStepColorTree(string Name, Hi.MachiningProcs.StepColorTree Tree,
            Hi.MachiningProcs.CompiledStepColorTree? Compiled,
            Func<IReadOnlySet<string>>? AvailableKeys = null) {
            name = Name;
            tree = Tree;
            // Keys start as the compiled form's AbsentKeys, so the first getter read that sees a
            // different set object goes on to check or recompile.
            compiled = Compiled is null ? null : new(Compiled, Compiled.AbsentKeys);
            availableKeys = AvailableKeys;
        }

        public string Name { get { return name; } }

        public Hi.MachiningProcs.StepColorTree Tree { get { return System.Threading.Volatile.Read(ref tree); } }

        /// The current compiled form: recompiled when the tree or the schema has changed.
        public Hi.MachiningProcs.CompiledStepColorTree? Compiled {
            get {
                for (var attempt = 0; ; attempt++) {
                    var current = System.Threading.Volatile.Read(ref compiled);
                    // Without a key callback, nothing can be recompiled, and the stored form is
                    // returned as it is.
                    if (current is null || availableKeys is null) {
                        return current?.Compiled;
                    }
                    var keys = availableKeys();
                    // The keys are compared by reference, so a new set with equal contents still
                    // goes through the IsCompiledFor check.
                    if (ReferenceEquals(current.Keys, keys)) {
                        return current.Compiled;
                    }
                    CompiledEntry? next;
                    // If the compiled form still fits the new keys, only the stored keys change
                    // and no recompile runs.
                    if (current.Compiled.IsCompiledFor(keys)) {
                        next = current with { Keys = keys };
                    } else if (System.Threading.Volatile.Read(ref tree) is { } currentTree && currentTree.Compile(keys) is { } recompiled) {
                        next = new(recompiled, keys);
                    } else {
                        // When Compile returns null, the older compiled form is kept and returned.
                        return current.Compiled;
                    }
                    // A lost race loops and retries against the newly stored entry. On the third
                    // pass (attempt 2), the result is returned even if the swap failed and nothing
                    // was stored.
                    if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref compiled, next, current), current) || attempt == 2) {
                        return next.Compiled;
                    }
                }
            }
        }

        public void Update(Hi.MachiningProcs.StepColorTree Tree, Hi.MachiningProcs.CompiledStepColorTree Compiled) {
            System.Threading.Volatile.Write(ref tree, Tree);
            System.Threading.Volatile.Write(ref compiled, new CompiledEntry(Compiled, Compiled.AbsentKeys));
        }

        private sealed record CompiledEntry(Hi.MachiningProcs.CompiledStepColorTree Compiled, IReadOnlySet<string> Keys);
    }
}

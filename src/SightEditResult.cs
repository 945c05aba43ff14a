namespace SelectableScopes;

// The outcome of rewriting a loadout's sights.
internal enum SightEditResult { Unchanged, Updated, Failed }

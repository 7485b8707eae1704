using Xunit;

// The mod, like the game, keeps its state in statics (the bound tool, the sessions, the settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The game keeps its state in statics and the Unity stand-in runs one frame loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

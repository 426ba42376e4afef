using Xunit;

// The game and the Unity stand-in keep their scene in statics: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

using Xunit;

// The tests share one registry and one file system.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

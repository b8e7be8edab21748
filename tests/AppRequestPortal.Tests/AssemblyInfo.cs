// All test classes share one cloud stand-in, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

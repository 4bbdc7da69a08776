using Xunit;

// The engine's state is process-wide (one desktop, one hook, static configuration): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

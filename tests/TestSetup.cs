// The engine stand-in is one process-wide world: tests that start the host run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

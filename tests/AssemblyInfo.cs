// The scripts share one in-memory store and the thread's ambient context: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

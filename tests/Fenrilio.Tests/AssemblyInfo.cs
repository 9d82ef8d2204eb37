using Xunit;

// The parts share fixed folders, temp folders and ports: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

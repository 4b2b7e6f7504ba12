using Xunit;

// The engine stand-in keeps its scene, clock and devices in static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

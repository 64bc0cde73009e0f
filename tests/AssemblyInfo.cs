using Xunit;

// The meter stand-in has one serial line and the library keeps static registries: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

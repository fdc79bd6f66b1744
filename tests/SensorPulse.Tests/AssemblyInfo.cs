using Xunit;

// The program's static stores and settings are process-wide; tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

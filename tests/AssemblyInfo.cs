using Xunit;

// The stand-in devices link their ptys under /dev and discovery lists every port: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

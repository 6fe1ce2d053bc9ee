using Xunit;

// The runs start whole programs under Xvfb; one at a time keeps their timing steady on two cores.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

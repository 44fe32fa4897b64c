using Xunit;

// The Viewer and the plug-in share the loopback port, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

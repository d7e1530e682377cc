using Xunit;

// The host stand-in, the plug-in and the engine keep process-wide state (active document, loaded
// plug-in, registered commands): the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

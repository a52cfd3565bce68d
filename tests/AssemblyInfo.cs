using Xunit;

// The tests share the stand-in's network and the program's fixed local ports (33333, 33334, 69),
// so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

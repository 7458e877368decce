// The app keeps its settings in a static (Startup.StaticConfiguration) that each started host replaces: test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

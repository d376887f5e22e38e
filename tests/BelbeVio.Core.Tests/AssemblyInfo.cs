// Global state (L.English, the AppState singleton, environment variables) is shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

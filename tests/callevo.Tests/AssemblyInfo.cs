using Xunit;

// Forms, the shared NowPlayingStateService and the SQLite file under the user's profile are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace callevo.Services;

/// <summary>
/// How a library sync runs: everything, only what changed, or the service decides.
/// </summary>
public enum SyncMode
{
    Full,
    Incremental,
    Smart
}

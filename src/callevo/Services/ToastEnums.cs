namespace callevo.Services;

/// <summary>
/// Reason a toast notification was dismissed
/// </summary>
public enum ToastDismissalReason
{
    UserCanceled,
    ApplicationHidden,
    TimedOut
}

/// <summary>
/// How long a toast notification is shown
/// </summary>
public enum ToastDuration
{
    Short,
    Long
}

/// <summary>
/// Outcome of showing a toast notification
/// </summary>
public enum ToastResult
{
    /// <summary>
    /// Failed is the only negative value, so result &lt; 0 tests for failure.
    /// </summary>
    Failed = -1,
    Success = 0,
    Activated = 1,
    Dismissed = 2,
    Timeout = 3
}

/*
 * Immutable event payload describing Party Mode status: running flag, URL, URL with key and error
 * text, each fixed at construction.
 */
using System;

namespace callevo.Services;

public class PartyModeStatusEventArgs : EventArgs
{
    public bool IsRunning { get; }
    public string? Url { get; }
    public string? UrlWithKey { get; }
    public string? Error { get; }

    public PartyModeStatusEventArgs(bool isRunning, string? url, string? urlWithKey, string? error)
    {
        IsRunning = isRunning;
        Url = url;
        UrlWithKey = urlWithKey;
        Error = error;
    }
}

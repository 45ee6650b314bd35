/*
 * Exposes network availability as a flag and three events, plus Start and Stop methods.
 */
using System.Net.NetworkInformation;

namespace callevo.Services;

public interface INetworkMonitor
{
    event EventHandler NetworkAvailable;
    event EventHandler NetworkUnavailable;
    event EventHandler NetworkChanged;

    bool IsNetworkAvailable { get; }
    void Start();
    void Stop();
}

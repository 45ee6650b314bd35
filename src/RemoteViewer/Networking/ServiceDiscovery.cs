/*
 * Broadcasts a JSON discovery request over UDP and, for a fixed listening window, raises
 * ServiceFound for each reply whose context matches. StartDiscoveryAsync claims the discovering
 * flag under the lock, creates a fresh cancellation source and client, sends to the configured
 * broadcast address and port, runs ReceiveResponsesAsync on a pool thread, waits TimeoutMs, then
 * calls StopDiscovery and awaits the receiver. StopDiscovery cancels the token and closes the
 * socket, which ends the receive loop. Dispose stops discovery and releases the cancellation
 * source, after which starting throws.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;

namespace RemoteViewer.Networking;

public class ServiceDiscovery : IDisposable
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Sent as the request's name, and a reply's context must equal it for the reply to count.
    /// </summary>
    private const string DiscoveryMessage = "discovery";
    /// <summary>
    /// Used both as the socket receive timeout and as the length of the listening window, in
    /// milliseconds.
    /// </summary>
    private const int TimeoutMs = 3000;
    private UdpClient? _udpClient;
    private readonly object _lock = new object();
    /// <summary>
    /// Written only under _lock; true from a successful start until StopDiscovery, so a second
    /// start during a run returns at once.
    /// </summary>
    private volatile bool _isDiscovering;
    private CancellationTokenSource? _discoveryCts;
    private bool _disposed;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public event EventHandler<DiscoveredService>? ServiceFound;

    public ServiceDiscovery(AppSettings settings)
    {
        _settings = settings;
    }

    public async Task StartDiscoveryAsync()
    {
        ThrowIfDisposed();
        
        // The decision is made under the lock, but the socket work runs outside it so the lock is
        // never held across an await.
        var shouldStart = false;
        lock (_lock)
        {
            if (!_isDiscovering)
            {
                _isDiscovering = true;
                // A source or client left from an earlier run is released before the new ones
                // replace it.
                _discoveryCts?.Cancel();
                _discoveryCts?.Dispose();
                _discoveryCts = new CancellationTokenSource();
                _udpClient?.Dispose();
                shouldStart = true;
            }
        }

        if (!shouldStart)
            return;

        try 
        {
            Logger.Info("Starting service discovery...");

            _udpClient = new UdpClient(0); // Use port 0 to let the OS assign an available port
            _udpClient.EnableBroadcast = true;
            _udpClient.Client.ReceiveTimeout = TimeoutMs;

            var discoveryRequest = new { name = DiscoveryMessage, type = "PC" };
            var requestJson = JsonConvert.SerializeObject(discoveryRequest);
            // The request is the serialized JSON object followed by CRLF, encoded as UTF-8.
            var sendBytes = Encoding.UTF8.GetBytes(requestJson + "\r\n");
            
            // IPAddress.Parse throws FormatException on a malformed setting; the general catch
            // below logs it and stops discovery.
            var endpoint = new IPEndPoint(IPAddress.Parse(_settings.DiscoveryBroadcastAddress), _settings.DiscoveryPort);
            await _udpClient.SendAsync(sendBytes, sendBytes.Length, endpoint);
            Logger.Debug($"Sent discovery broadcast: {requestJson}");

            // Start listening for responses
            var responseTask = Task.Run(() => ReceiveResponsesAsync(_discoveryCts.Token));

            // Wait for timeout or discovery window to close
            try
            {
                // Ends early if StopDiscovery cancels the token from another thread, which
                // surfaces here as TaskCanceledException.
                await Task.Delay(TimeoutMs, _discoveryCts.Token).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                Logger.Debug("Discovery cancelled");
            }

            // Ensure proper cleanup
            StopDiscovery();
            // The method completes only after the receive loop has exited, which closing the
            // socket in StopDiscovery forces.
            await responseTask.ConfigureAwait(false);
        }
        catch (SocketException ex)
        {
            Logger.Error(ex, "Socket error during discovery");
            StopDiscovery();
        }
        catch (ObjectDisposedException)
        {
            Logger.Debug("Discovery cancelled due to disposal");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Unexpected discovery error");
            StopDiscovery();
        }
    }

    private async Task ReceiveResponsesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The loop also ends once StopDiscovery sets the client to null.
            while (!cancellationToken.IsCancellationRequested && _udpClient != null)
            {
                try 
                {
                    var receiveResult = await _udpClient.ReceiveAsync().ConfigureAwait(false);
                    var response = Encoding.UTF8.GetString(receiveResult.Buffer).Trim();
                    Logger.Debug($"Received discovery response from {receiveResult.RemoteEndPoint}: {response}");

                    try
                    {
                        // Parse the response JSON
                        dynamic? respData = JsonConvert.DeserializeObject(response);
                        // Replies without a matching context or without a data object are ignored
                        // without logging.
                        if (respData?.context == DiscoveryMessage && respData?.data != null && receiveResult.RemoteEndPoint != null)
                        {
                            var service = new DiscoveredService
                            {
                                Name = respData.data?.name?.ToString() ?? "MusicBee Remote",
                                Address = respData.data?.address?.ToString() ?? receiveResult.RemoteEndPoint?.Address.ToString() ?? "unknown",
                                Port = (int)(respData.data?.port ?? 3000),
                                Context = DiscoveryMessage
                            };

                            // Handlers run on the receiving pool thread, not on the thread that
                            // started discovery.
                            ServiceFound?.Invoke(this, service);
                            Logger.Info($"Found MusicBee service: {service}");
                        }
                    }
                    catch (JsonException ex)
                    {
                        Logger.Debug($"Response was not valid JSON, trying alternative format: {ex.Message}");
                    }
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    Logger.Debug("Discovery receive timeout, continuing...");
                    continue;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            Logger.Debug("UDP client was disposed, stopping discovery");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Error receiving discovery responses");
        }
    }

    /// <summary>
    /// Does nothing when not discovering; the cancelled source is kept until the next start or
    /// Dispose releases it.
    /// </summary>
    public void StopDiscovery()
    {
        lock (_lock)
        {
            if (!_isDiscovering)
                return;

            _isDiscovering = false;
            _discoveryCts?.Cancel();

            try
            {
                _udpClient?.Close();
                _udpClient?.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error disposing UDP client");
            }
            finally
            {
                _udpClient = null;
            }

            Logger.Info("Service discovery stopped");
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            // Monitor locks are reentrant, so the lock StopDiscovery takes on the same object does
            // not deadlock here.
            lock (_lock)
            {
                StopDiscovery();
                _discoveryCts?.Dispose();
                _discoveryCts = null;
            }
        }

        // Set even when disposing is false, so a repeated Dispose call returns at once.
        _disposed = true;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ServiceDiscovery));
    }
}

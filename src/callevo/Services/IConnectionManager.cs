/*
 * Declares the contract for saved host/port Connection records and the live link to one of them.
 * It covers storage and a default choice, connecting with bool results, probing any address, and a
 * state-change event.
 */
using System.Net.Sockets;
using callevo.Data.Entities;
using callevo.Data.Repositories;

namespace callevo.Services;

public interface IConnectionManager
{
    event EventHandler<ConnectionEventArgs> ConnectionStateChanged;
    Connection? CurrentConnection { get; }
    bool IsConnected { get; }

    Task<IEnumerable<Connection>> GetConnectionsAsync();
    Task<Connection> AddConnectionAsync(string host, int port, string? name = null);
    Task<Connection> UpdateConnectionAsync(Connection connection);
    Task DeleteConnectionAsync(int id);
    Task<Connection?> GetDefaultConnectionAsync();
    Task SetDefaultConnectionAsync(int id);
    Task<bool> ConnectAsync(Connection connection);
    Task<bool> ConnectToDefaultAsync();
    Task DisconnectAsync();
    Task<bool> ReconnectAsync();
    /// <summary>
    /// Takes a raw host and port, so an address can be probed before it is saved.
    /// </summary>
    Task<bool> TestConnectionAsync(string host, int port);
}

using callevo.Data.Entities;

namespace callevo.Data.Repositories;

/// <summary>
/// Repository interface for saved connections.
/// </summary>
public interface IConnectionRepository
{
    Task<IEnumerable<Connection>> GetAllAsync();
    /// <summary>
    /// Returns null when no saved connection has this host and port.
    /// </summary>
    Task<Connection?> GetByHostAndPortAsync(string host, int port);
    Task<Connection?> GetByIdAsync(int id);
    /// <summary>
    /// Returns the connection marked as default, or null when there is none.
    /// </summary>
    Task<Connection?> GetDefaultAsync();
    /// <summary>
    /// Inserts the connection; the returned entity carries its new Id.
    /// </summary>
    Task<Connection> AddAsync(Connection connection);
    /// <summary>
    /// Saves every column of a (possibly detached) connection and stamps Modified.
    /// </summary>
    Task<Connection> UpdateAsync(Connection connection);
    /// <summary>
    /// An id with no row is a no-op.
    /// </summary>
    Task DeleteAsync(int id);
    /// <summary>
    /// Makes this connection the only default one.
    /// </summary>
    Task SetDefaultAsync(int id);
}

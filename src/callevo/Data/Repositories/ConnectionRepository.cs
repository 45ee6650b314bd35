/*
 * Reads and writes saved connection rows through contexts from the injected factory. Reads use no
 * tracking. Writes work in one of three ways: they add a new entity, attach a caller-supplied one
 * as fully modified, or load rows into the context and let SaveChangesAsync write what changed.
 * SetDefaultAsync loads the whole table so it can clear the flag on every other row in the same
 * save.
 */
using Microsoft.EntityFrameworkCore;
using callevo.Data.Entities;

namespace callevo.Data.Repositories;

/// <summary>
/// Each method creates and disposes its own MusicBeeContext, because singletons resolve this
/// repository from the root provider and use it from any thread. Returned entities are detached.
/// </summary>
public class ConnectionRepository : IConnectionRepository
{
    private readonly IDbContextFactory<MusicBeeContext> _contextFactory;

    public ConnectionRepository(IDbContextFactory<MusicBeeContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    public async Task<IEnumerable<Connection>> GetAllAsync()
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // Ordering by Id keeps the list order stable from one call to the next.
        return await context.Connections.AsNoTracking().OrderBy(c => c.Id).ToListAsync();
    }

    public async Task<Connection?> GetByHostAndPortAsync(string host, int port)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // The host and port index is not unique, so several rows may match; the first row the
        // database returns is used.
        return await context.Connections.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Host == host && c.Port == port);
    }

    public async Task<Connection?> GetByIdAsync(int id)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        return await context.Connections.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id);
    }

    public async Task<Connection?> GetDefaultAsync()
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // If several rows carry the flag, any one of them may come back; SetDefaultAsync is what
        // leaves the flag on a single row.
        return await context.Connections.AsNoTracking().FirstOrDefaultAsync(c => c.IsDefault);
    }

    public async Task<Connection> AddAsync(Connection connection)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        context.Connections.Add(connection);
        await context.SaveChangesAsync();
        return connection;
    }

    public async Task<Connection> UpdateAsync(Connection connection)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // The stamp is set before the entry is marked, so it is saved with the other columns.
        connection.Modified = DateTime.UtcNow;
        // Marking the entry Modified attaches it and writes every column from this object, not
        // only the changed ones. If no row has this Id, SaveChangesAsync affects no row and EF
        // Core throws a concurrency exception.
        context.Entry(connection).State = EntityState.Modified;
        await context.SaveChangesAsync();
        return connection;
    }

    public async Task DeleteAsync(int id)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        // The context is new and tracks nothing, so FindAsync always queries the database here.
        var connection = await context.Connections.FindAsync(id);
        if (connection != null)
        {
            context.Connections.Remove(connection);
            await context.SaveChangesAsync();
        }
    }

    public async Task SetDefaultAsync(int id)
    {
        using var context = await _contextFactory.CreateDbContextAsync();
        var connections = await context.Connections.ToListAsync();
        // The unknown-id check runs before any change, so a missing id leaves the current default
        // as it was.
        if (!connections.Any(c => c.Id == id))
        {
            throw new InvalidOperationException($"Connection {id} not found");
        }

        // Connection.SetAsDefault changes only its own row; the other rows are cleared here.
        foreach (var connection in connections)
        {
            if (connection.Id == id)
            {
                connection.SetAsDefault();
            }
            else if (connection.IsDefault)
            {
                connection.IsDefault = false;
                connection.Modified = DateTime.UtcNow;
            }
        }

        // The new default and the cleared rows are written in one SaveChangesAsync, which EF Core
        // runs in a single transaction.
        await context.SaveChangesAsync();
    }
}

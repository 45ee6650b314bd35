// Stand-in for EF Core 5/6 members (IDbContextFactory, AddDbContextFactory, CreateDbContextAsync,
// LogTo) and Microsoft.Data.Sqlite 6's SqliteConnectionStringBuilder.Pooling, over EF Core 3.1.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>Creates a new context instance per call; the caller disposes it.</summary>
    public interface IDbContextFactory<TContext> where TContext : DbContext
    {
        TContext CreateDbContext();
    }

    internal sealed class DbContextFactory<TContext> : IDbContextFactory<TContext> where TContext : DbContext
    {
        private readonly IServiceProvider _provider;
        private readonly DbContextOptions<TContext> _options;

        public DbContextFactory(IServiceProvider provider, DbContextOptions<TContext> options)
        {
            _provider = provider;
            _options = options;
        }

        public TContext CreateDbContext() => ActivatorUtilities.CreateInstance<TContext>(_provider, _options);
    }

    public static class DbContextOptionsBuilderCompat
    {
        /// <summary>
        /// Sends EF Core's log messages at or above <paramref name="minimumLevel"/> to <paramref name="action"/>.
        /// </summary>
        public static DbContextOptionsBuilder LogTo(this DbContextOptionsBuilder builder, Action<string> action,
            LogLevel minimumLevel = LogLevel.Debug)
            => builder.UseLoggerFactory(ActionLoggerProvider.FactoryFor(action, minimumLevel));
    }

    internal sealed class ActionLoggerProvider : ILoggerProvider, ILogger
    {
        // One factory per delegate and level, so EF Core's internal service provider cache is reused.
        private static readonly ConditionalWeakTable<Action<string>, ILoggerFactory[]> Factories =
            new ConditionalWeakTable<Action<string>, ILoggerFactory[]>();

        private readonly Action<string> _action;
        private readonly LogLevel _minimumLevel;

        private ActionLoggerProvider(Action<string> action, LogLevel minimumLevel)
        {
            _action = action;
            _minimumLevel = minimumLevel;
        }

        public static ILoggerFactory FactoryFor(Action<string> action, LogLevel minimumLevel)
        {
            var perLevel = Factories.GetValue(action, _ => new ILoggerFactory[(int)LogLevel.None + 1]);
            lock (perLevel)
            {
                return perLevel[(int)minimumLevel] ??= new LoggerFactory(new[] { new ActionLoggerProvider(action, minimumLevel) });
            }
        }

        public ILogger CreateLogger(string categoryName) => this;
        public void Dispose() { }
        public IDisposable? BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && logLevel >= _minimumLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                _action(formatter(state, exception));
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    using Microsoft.EntityFrameworkCore;

    public static class DbContextFactoryServiceCollectionExtensions
    {
        /// <summary>
        /// Registers <see cref="IDbContextFactory{TContext}"/>. With no options action, the options
        /// already registered for the context (for example by AddDbContextPool) are used.
        /// </summary>
        public static IServiceCollection AddDbContextFactory<TContext>(this IServiceCollection services,
            Action<DbContextOptionsBuilder>? optionsAction = null,
            ServiceLifetime lifetime = ServiceLifetime.Singleton) where TContext : DbContext
        {
            if (optionsAction != null)
            {
                services.TryAdd(new ServiceDescriptor(typeof(DbContextOptions<TContext>), _ =>
                {
                    var builder = new DbContextOptionsBuilder<TContext>();
                    optionsAction(builder);
                    return builder.Options;
                }, lifetime));
                services.TryAdd(new ServiceDescriptor(typeof(DbContextOptions),
                    sp => sp.GetRequiredService<DbContextOptions<TContext>>(), lifetime));
            }

            services.TryAdd(new ServiceDescriptor(typeof(IDbContextFactory<TContext>),
                sp => new DbContextFactory<TContext>(sp, sp.GetRequiredService<DbContextOptions<TContext>>()), lifetime));
            return services;
        }
    }
}

// EF Core 6 has CreateDbContextAsync as an interface member and Microsoft.Data.Sqlite 6 has Pooling as a
// property, so callers import no namespace for them; these stand-ins live in the global namespace to be
// found the same way.

/// <summary>
/// Microsoft.Data.Sqlite 3.1 has no connection pool and rejects a "Pooling" keyword, so the value is
/// kept beside the builder and left out of the connection string.
/// </summary>
public static class SqliteConnectionStringBuilderCompat
{
    private static readonly ConditionalWeakTable<SqliteConnectionStringBuilder, object> PoolingValues =
        new ConditionalWeakTable<SqliteConnectionStringBuilder, object>();

    extension(SqliteConnectionStringBuilder builder)
    {
        public bool Pooling
        {
            get => PoolingValues.TryGetValue(builder, out var value) && (bool)value;
            set
            {
                PoolingValues.Remove(builder);
                PoolingValues.Add(builder, value);
            }
        }
    }
}

public static class DbContextFactoryCompat
{
    public static Task<TContext> CreateDbContextAsync<TContext>(this IDbContextFactory<TContext> factory,
        CancellationToken cancellationToken = default) where TContext : DbContext
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(factory.CreateDbContext());
    }
}

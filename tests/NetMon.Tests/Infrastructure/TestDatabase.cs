using Microsoft.EntityFrameworkCore;
using NetMon.Infrastructure.Data;
using Npgsql;

namespace NetMon.Tests.Infrastructure;

/// <summary>
/// A database of its own on the PostgreSQL that .ci/run starts, created for one test class and
/// dropped after it. NETMON_TEST_SERVER overrides the server connection string.
/// </summary>
public sealed class TestDatabase : IAsyncLifetime
{
    private static readonly string Server = Environment.GetEnvironmentVariable("NETMON_TEST_SERVER")
        ?? "Host=127.0.0.1;Port=5432;Username=netmon;Password=netmon;Database=postgres";

    private readonly string _name = $"netmon_test_{Guid.NewGuid():N}";

    public string ConnectionString => new NpgsqlConnectionStringBuilder(Server) { Database = _name, Pooling = false }.ConnectionString;

    public NetMonDbContext NewContext() =>
        new(new DbContextOptionsBuilder<NetMonDbContext>().UseNpgsql(ConnectionString).Options);

    public async Task InitializeAsync()
    {
        await using var context = NewContext();
        await context.Database.EnsureCreatedAsync();
    }

    /// <summary>
    /// Drops the database. A background service of the class under test may still be opening a
    /// connection while the drop runs, so it is tried a few times; a database that is still left
    /// over is only clutter and does not fail the run.
    /// </summary>
    public async Task DisposeAsync()
    {
        await using var connection = new NpgsqlConnection(Server);
        await connection.OpenAsync();
        await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{_name}\" WITH (FORCE)", connection);
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                await drop.ExecuteNonQueryAsync();
                return;
            }
            catch (PostgresException) when (attempt < 5)
            {
                await Task.Delay(500);
            }
            catch (PostgresException exception)
            {
                Console.Error.WriteLine($"The test database {_name} was left behind: {exception.MessageText}");
                return;
            }
        }
    }
}

using Microsoft.Data.Sqlite;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// The local SQLite database of one till: reference data, the sync outbox and audit events.
/// </summary>
public sealed class SqliteLocalLandeVioStore
{
    private readonly string _connectionString;

    public SqliteLocalLandeVioStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Runs every schema statement in order. A column that an earlier statement already created
    /// makes its "alter table … add column" fail with "duplicate column name"; that failure means
    /// the change is in place and is skipped.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        foreach (var sql in SqliteSchema.Commands)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            try
            {
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SqliteException ex) when (ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
            }
        }
    }
}

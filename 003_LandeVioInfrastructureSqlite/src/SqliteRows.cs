using System.Globalization;
using LandeVio.Domain;
using Microsoft.Data.Sqlite;

namespace LandeVio.Infrastructure.Sqlite;

/// <summary>
/// Reading and writing rows of the local database, shared by the stores. Values are stored as
/// text: ids in their "D" form, times in UTC round-trip form (so they sort as text), dates as
/// yyyy-MM-dd, amounts invariant and enums by name.
/// </summary>
internal static class SqliteRows
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static async Task<SqliteConnection> OpenAsync(string connectionString, CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>A command of the connection's open transaction, if any, with its parameters.</summary>
    private static SqliteCommand Command(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value switch
            {
                null => DBNull.Value,
                Guid id => id.ToString(),
                DateTimeOffset time => time.ToUniversalTime().ToString("O", Inv),
                DateOnly day => day.ToString("yyyy-MM-dd", Inv),
                decimal amount => amount.ToString(Inv),
                bool flag => flag ? 1 : 0,
                Enum kind => kind.ToString(),
                _ => value
            });
        }

        return command;
    }

    public static async Task<int> ExecuteAsync(this SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public static async Task<List<T>> QueryAsync<T>(this SqliteConnection connection, string sql, Func<SqliteDataReader, T> map, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken))
        {
            rows.Add(map(reader));
        }

        return rows;
    }

    public static Guid Id(this SqliteDataReader r, int i) => Guid.Parse(r.GetString(i));

    public static Guid? NullableId(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.Id(i);

    public static string? Text(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.GetString(i);

    public static decimal Amount(this SqliteDataReader r, int i) => decimal.Parse(r.GetString(i), Inv);

    public static Money Money(this SqliteDataReader r, int amount, int currency) => new(r.Amount(amount), r.GetString(currency));

    public static DateTimeOffset Time(this SqliteDataReader r, int i) => DateTimeOffset.Parse(r.GetString(i), Inv, DateTimeStyles.RoundtripKind);

    public static DateTimeOffset? NullableTime(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : r.Time(i);

    public static DateOnly? Day(this SqliteDataReader r, int i) => r.IsDBNull(i) ? null : DateOnly.ParseExact(r.GetString(i), "yyyy-MM-dd", Inv);

    public static bool Flag(this SqliteDataReader r, int i) => r.GetInt64(i) != 0;

    public static TEnum Kind<TEnum>(this SqliteDataReader r, int i) where TEnum : struct, Enum => Enum.Parse<TEnum>(r.GetString(i));
}

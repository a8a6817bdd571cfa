/*
 * Stores face-recognition templates and daily attendance counts in SQLite, opening a new
 * connection for each call. Every public method runs its work inside Task.Run and awaits
 * EnsureSchemaAsync before it runs one parameterized statement. Writes go through the shared
 * ExecuteAsync helper, which stores Guid values as strings, and reads turn those strings back into
 * Guids with Guid.Parse. Templates are kept as a blob made by PersonTemplates.ToBytes and rebuilt
 * with FromBytes. Attendance days are stored as yyyy-MM-dd text, so a date range is a plain string
 * comparison.
 */
using Microsoft.Data.Sqlite;
using LandeVio.Application.FaceRecognition;

namespace LandeVio.Infrastructure.Sqlite;

public sealed record FaceTemplateRecord(
    Guid UserId,
    string DisplayName,
    PersonTemplates Templates,
    DateTimeOffset UpdatedAtUtc);

/// <summary>
/// One row per user per local day, where Sightings counts the RecordSightingAsync calls for that
/// day. DisplayName is empty when no template row matches the user.
/// </summary>
public sealed record FaceAttendanceRecord(
    Guid UserId,
    string DisplayName,
    DateOnly Day,
    DateTimeOffset FirstSeenUtc,
    DateTimeOffset LastSeenUtc,
    int Sightings);

/// <summary>
/// Face-recognition persistence: enrolled templates and the daily attendance feed.
/// Lives in the local database, next to the other local tables.
/// </summary>
public sealed class SqliteFaceStore
{
    /// <summary>
    /// Fixed-width year-month-day text sorts in date order, and the &gt;= and &lt;= filter in
    /// ListAttendanceRangeAsync relies on that.
    /// </summary>
    private const string DayFormat = "yyyy-MM-dd";
    private readonly string _connectionString;

    public SqliteFaceStore(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Schema setup is handed to SqliteLocalLandeVioStore, which is built anew from the same
    /// connection string on every call.
    /// </summary>
    private Task EnsureSchemaAsync(CancellationToken cancellationToken)
        => new SqliteLocalLandeVioStore(_connectionString).InitializeAsync(cancellationToken);

    public Task UpsertFaceTemplatesAsync(Guid userId, string displayName, PersonTemplates templates, CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            // The check runs inside the task, so a null argument shows up as a faulted task and
            // not as a synchronous throw.
            ArgumentNullException.ThrowIfNull(templates);

            await EnsureSchemaAsync(cancellationToken);

            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // The upsert is keyed on user_id, so enrolling the same user again replaces the name,
            // the samples and the timestamp and adds no second row. The timestamp uses the
            // round-trip "O" format so that DateTimeOffset.Parse can read it back.
            await ExecuteAsync(
                connection,
                """
                insert into face_templates(user_id, display_name, samples, updated_at_utc)
                values($user, $name, $samples, $updated)
                on conflict(user_id) do update set
                    display_name = excluded.display_name,
                    samples = excluded.samples,
                    updated_at_utc = excluded.updated_at_utc;
                """,
                cancellationToken,
                ("$user", userId),
                ("$name", displayName),
                ("$samples", templates.ToBytes()),
                ("$updated", DateTimeOffset.UtcNow.ToString("O")));
        }, cancellationToken);

    public Task<IReadOnlyList<FaceTemplateRecord>> ListFaceTemplatesAsync(CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<FaceTemplateRecord>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);

            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            command.CommandText = """
                select user_id, display_name, samples, updated_at_utc
                from face_templates
                order by display_name;
                """;

            // Rows arrive ordered by display name.
            var result = new List<FaceTemplateRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // user_id holds the Guid string that ExecuteAsync wrote.
                var userId = Guid.Parse(reader.GetString(0));
                PersonTemplates templates;
                try
                {
                    templates = PersonTemplates.FromBytes(userId, (byte[])reader.GetValue(2));
                }
                catch (InvalidDataException)
                {
                    // A row whose blob FromBytes rejects is skipped, so the list can be shorter
                    // than the table. Other exceptions still propagate.
                    continue; // corrupt blob
                }

                result.Add(new FaceTemplateRecord(userId, reader.GetString(1), templates, DateTimeOffset.Parse(reader.GetString(3))));
            }

            return result;
        }, cancellationToken);

    public Task DeleteFaceTemplatesAsync(Guid userId, CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);

            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            await ExecuteAsync(
                connection,
                "delete from face_templates where user_id = $user;",
                cancellationToken,
                ("$user", userId));
        }, cancellationToken);

    /// <summary>Bump today's presence count for a recognized person (one row per user per local day).</summary>
    public Task RecordSightingAsync(Guid userId, DateTimeOffset nowUtc, CancellationToken cancellationToken)
        => Task.Run(async () =>
        {
            // The day key comes from the machine's local time zone, while the stored timestamps
            // stay in UTC. For example, a sighting at 23:30 UTC on a machine at UTC+2 is filed
            // under the next local day.
            var day = DateOnly.FromDateTime(nowUtc.ToLocalTime().DateTime).ToString(DayFormat);

            await EnsureSchemaAsync(cancellationToken);

            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();

            // The first sighting of a day inserts a row with first and last seen both set to now
            // and a count of 1. Each later sighting for the same user and day keeps
            // first_seen_utc, overwrites last_seen_utc and adds one to sightings.
            await ExecuteAsync(
                connection,
                """
                insert into face_attendance(user_id, day, first_seen_utc, last_seen_utc, sightings)
                values($user, $day, $now, $now, 1)
                on conflict(user_id, day) do update set
                    last_seen_utc = excluded.last_seen_utc,
                    sightings = sightings + 1;
                """,
                cancellationToken,
                ("$user", userId),
                ("$day", day),
                ("$now", nowUtc.ToUniversalTime().ToString("O")));
        }, cancellationToken);

    /// <summary>
    /// A single day is a range whose two ends are that day.
    /// </summary>
    public Task<IReadOnlyList<FaceAttendanceRecord>> ListAttendanceAsync(DateOnly day, CancellationToken cancellationToken)
        => ListAttendanceRangeAsync(day, day, cancellationToken);

    public Task<IReadOnlyList<FaceAttendanceRecord>> ListAttendanceRangeAsync(DateOnly fromDay, DateOnly toDay, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<FaceAttendanceRecord>>(async () =>
        {
            await EnsureSchemaAsync(cancellationToken);

            await using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            await using var command = connection.CreateCommand();
            // The left join keeps attendance rows for users whose template was deleted. Their name
            // comes back as an empty string through coalesce, so they sort first within each day,
            // and the newest day comes first.
            command.CommandText = """
                select a.user_id, coalesce(t.display_name, ''), a.day, a.first_seen_utc, a.last_seen_utc, a.sightings
                from face_attendance a
                left join face_templates t on t.user_id = a.user_id
                where a.day >= $from and a.day <= $to
                order by a.day desc, coalesce(t.display_name, '') asc;
                """;
            // Both bounds are inclusive. If fromDay is after toDay, no rows match.
            command.Parameters.AddWithValue("$from", fromDay.ToString(DayFormat));
            command.Parameters.AddWithValue("$to", toDay.ToString(DayFormat));

            var result = new List<FaceAttendanceRecord>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                result.Add(new FaceAttendanceRecord(
                    Guid.Parse(reader.GetString(0)),
                    reader.GetString(1),
                    DateOnly.ParseExact(reader.GetString(2), DayFormat),
                    DateTimeOffset.Parse(reader.GetString(3)),
                    DateTimeOffset.Parse(reader.GetString(4)),
                    reader.GetInt32(5)));
            }

            return result;
        }, cancellationToken);

    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A Guid is sent in its default hyphenated string form, which is what the readers
            // parse back. A null value is sent as DBNull.Value, which SQLite stores as NULL. Any
            // other value, such as the template byte array, is passed through unchanged.
            command.Parameters.AddWithValue(name, value is Guid guid ? guid.ToString() : value ?? DBNull.Value);
        }

        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}

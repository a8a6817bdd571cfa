using LandeVio.Application.FaceRecognition;
using LandeVio.Infrastructure.Sqlite;
using Microsoft.Data.Sqlite;

namespace LandeVio.Tests.Sqlite;

public sealed class SqliteFaceStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"landevio-{Guid.NewGuid():N}.db");
    private readonly CancellationToken _ct = CancellationToken.None;

    private string ConnectionString => $"Data Source={_path}";

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    private static DateOnly LocalDay(DateTimeOffset utc) => DateOnly.FromDateTime(utc.ToLocalTime().DateTime);

    [Fact]
    public async Task Enrolling_again_replaces_the_persons_name_and_samples()
    {
        var store = new SqliteFaceStore(ConnectionString);
        Guid ali = Guid.NewGuid(), bahrom = Guid.NewGuid();

        await store.UpsertFaceTemplatesAsync(ali, "Али", new PersonTemplates(ali, [[1f, 2f], [3f, 4f]]), _ct);
        await store.UpsertFaceTemplatesAsync(bahrom, "Бахром", new PersonTemplates(bahrom, [[5f, 6f]]), _ct);
        await store.UpsertFaceTemplatesAsync(ali, "Ҷалол", new PersonTemplates(ali, [[7f, 8f]]), _ct);

        var listed = await store.ListFaceTemplatesAsync(_ct);
        Assert.Equal([("Бахром", bahrom), ("Ҷалол", ali)], listed.Select(r => (r.DisplayName, r.UserId)));
        Assert.Equal([[7f, 8f]], listed[1].Templates.Descriptors);

        await store.DeleteFaceTemplatesAsync(bahrom, _ct);
        Assert.Equal(ali, Assert.Single(await store.ListFaceTemplatesAsync(_ct)).UserId);
    }

    [Fact]
    public async Task Sightings_add_up_to_one_attendance_row_per_person_and_day()
    {
        var store = new SqliteFaceStore(ConnectionString);
        Guid ali = Guid.NewGuid(), stranger = Guid.NewGuid();
        var first = T.Now;
        var last = T.Now.AddMinutes(30);

        await store.UpsertFaceTemplatesAsync(ali, "Али", new PersonTemplates(ali, [[1f]]), _ct);
        await store.RecordSightingAsync(ali, first, _ct);
        await store.RecordSightingAsync(ali, last, _ct);
        await store.RecordSightingAsync(stranger, first, _ct);
        await store.RecordSightingAsync(ali, first.AddDays(-2), _ct);

        var day = LocalDay(first);
        var today = await store.ListAttendanceAsync(day, _ct);
        Assert.Equal([("", stranger, 1), ("Али", ali, 2)], today.Select(r => (r.DisplayName, r.UserId, r.Sightings)));
        Assert.Equal((day, first, last), (today[1].Day, today[1].FirstSeenUtc, today[1].LastSeenUtc));
        Assert.Equal(3, (await store.ListAttendanceRangeAsync(day.AddDays(-2), day, _ct)).Count);
    }

    [Fact]
    public async Task A_template_row_that_cannot_be_decoded_is_left_out_of_the_list()
    {
        var store = new SqliteFaceStore(ConnectionString);
        var ali = Guid.NewGuid();
        await store.UpsertFaceTemplatesAsync(ali, "Али", new PersonTemplates(ali, [[1f]]), _ct);
        await using (var connection = new SqliteConnection(ConnectionString))
        {
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = "insert into face_templates(user_id, display_name, samples, updated_at_utc) values($id, $name, $blob, $at);";
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
            command.Parameters.AddWithValue("$name", "Битый");
            command.Parameters.AddWithValue("$blob", new byte[] { 9, 9 });
            command.Parameters.AddWithValue("$at", T.Now.ToString("O"));
            await command.ExecuteNonQueryAsync();
        }

        Assert.Equal("Али", Assert.Single(await store.ListFaceTemplatesAsync(_ct)).DisplayName);
    }
}

using LandeVio.Application.FaceRecognition;
using LandeVio.Infrastructure.Sqlite;

namespace LandeVio.Tests.Sqlite;

public sealed class SqliteFaceStoreTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"landevio-{Guid.NewGuid():N}.db");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }

    [Fact]
    public async Task Schema_runs_twice_on_one_file()
    {
        var store = new SqliteLocalLandeVioStore($"Data Source={_path}");
        await store.InitializeAsync(CancellationToken.None);
        await store.InitializeAsync(CancellationToken.None);
        Assert.True(File.Exists(_path));
    }
}

using LandeVio.CloudApi.Stub;
using LandeVio.Owner.Android;
using LandeVio.Owner.Example;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeVio.Owner.Tests;

/// <summary>
/// The cloud API stand-in on a free loopback port and the app started on it through the host's
/// part, with a fresh data folder unless one is given.
/// </summary>
public sealed class OwnerHarness : IAsyncDisposable
{
    public required WebApplication Server { get; init; }
    public required HeadlessPlatform Platform { get; init; }
    public required string DataDirectory { get; init; }

    public CloudState Cloud => Server.Services.GetRequiredService<CloudState>();
    public Page Current => Platform.CurrentPage;
    public List<string> Texts => HeadlessPlatform.Texts(Current).ToList();

    public static async Task<OwnerHarness> StartAsync(string appVersion = "1.0.0", string? dataDirectory = null, bool serverUp = true,
        NetworkAccess network = NetworkAccess.Internet)
    {
        var server = LandeVio.CloudApi.Stub.CloudApi.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        Environment.SetEnvironmentVariable("LANDEVIO_API_URL", server.Urls.First());
        if (!serverUp) await server.StopAsync();
        dataDirectory ??= Directory.CreateTempSubdirectory("landevio-owner-tests-").FullName;
        return new OwnerHarness { Server = server, Platform = HeadlessPlatform.Start(dataDirectory, appVersion, network), DataDirectory = dataDirectory };
    }

    public async Task<OwnerHarness> LoginAsync(string user = "owner", string password = "owner123")
    {
        var entries = Find<Entry>();
        entries[0].Text = user;
        entries[1].Text = password;
        var login = Current;
        Button("Войти").SendClicked();
        await Until(() => Current != login || !Texts.Contains("Подключаемся..."));
        return this;
    }

    public List<T> Find<T>() where T : Element => Current.GetVisualTreeDescendants().OfType<T>().ToList();

    public Button Button(string text) => Find<Button>().First(b => b.Text == text);

    public void Tap(string title) =>
        Find<ListRow>().First(r => HeadlessPlatform.Texts(r).Contains(title)).GestureRecognizers.OfType<TapGestureRecognizer>().First().Command!.Execute(null);

    public async Task OpenTabAsync(string route) => await ((Shell)Platform.Window.Page!).GoToAsync("//" + route);

    /// <summary>Waits until a page of this type is on top and shown, as a user would.</summary>
    public Task UntilPage<T>() where T : Page => Until(() => Current is T && Current.Handler is not null);

    public Task UntilText(string part) => Until(() => Texts.Any(t => t.Contains(part)), () => $"no text with «{part}» in: " + string.Join(" | ", Texts));

    public static async Task Until(Func<bool> condition, Func<string>? because = null)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition(), because?.Invoke());
    }

    public async ValueTask DisposeAsync()
    {
        await Server.DisposeAsync();
        await Platform.MauiApp.DisposeAsync();
    }
}

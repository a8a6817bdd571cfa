using Microsoft.Extensions.DependencyInjection;

namespace LandeVio.Owner.Android;

/// <summary>
/// The app's services, built once by <see cref="MauiProgram.CreateMauiApp"/>; pages and flows that
/// are created with <c>new</c> take what they need from here.
/// </summary>
public static class AppServices
{
    private static IServiceProvider? services;

    public static void Init(IServiceProvider provider) => services = provider;

    public static T Get<T>() where T : notnull =>
        (services ?? throw new InvalidOperationException("Службы приложения ещё не созданы.")).GetRequiredService<T>();
}

using LandeVio.Application.Chat;

namespace LandeVio.Owner.Android;

/// <summary>
/// Polls the chat's unread counts in the background once started; <see cref="Latest"/> holds the
/// last answer.
/// </summary>
public sealed class ChatUnreadPoller(ApiClient api)
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private int started;

    public ChatUnreadDto? Latest { get; private set; }

    /// <summary>Starts the poll on the first call; later calls do nothing.</summary>
    public void EnsureStarted()
    {
        if (Interlocked.Exchange(ref started, 1) == 0) _ = PollAsync();
    }

    private async Task PollAsync()
    {
        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                Latest = await api.GetAsync<ChatUnreadDto>("/api/chat/unread") ?? Latest;
            }
            catch (Exception)
            {
                // No connection now: the next tick tries again.
            }
        }
        while (await timer.WaitForNextTickAsync());
    }
}

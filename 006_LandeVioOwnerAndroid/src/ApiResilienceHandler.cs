namespace LandeVio.Owner.Android;

/// <summary>
/// Gives every request a time budget: the one set on the request through
/// <see cref="TimeoutOption"/>, else <see cref="DefaultTimeout"/>. A request past its budget fails
/// with a <see cref="TimeoutException"/> rather than hanging the screen that waits for it.
/// </summary>
public sealed class ApiResilienceHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
    public static readonly HttpRequestOptionsKey<TimeSpan> TimeoutOption = new("LandeVio.Timeout");

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var timeout = request.Options.TryGetValue(TimeoutOption, out var set) ? set : DefaultTimeout;
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(timeout);
        try
        {
            return await base.SendAsync(request, budget.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException($"Сервер не ответил за {timeout.TotalSeconds:0} с.");
        }
    }
}

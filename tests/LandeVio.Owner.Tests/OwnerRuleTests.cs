using LandeVio.Owner.Android;

namespace LandeVio.Owner.Tests;

/// <summary>
/// The rules the owner app's jobs rest on: typed numbers, the sync hint and the suspended-business test.
/// </summary>
public sealed class OwnerRuleTests
{
    [Theory]
    [InlineData("12,5", true, 12.5)]
    [InlineData(" 1 200.75 ", true, 1200.75)]
    [InlineData("abc", false, 0)]
    public void Typed_numbers_accept_a_comma_or_a_dot(string text, bool ok, decimal expected)
    {
        Assert.Equal(ok, Formats.TryParseDecimal(text, out var value));
        Assert.Equal(expected, value);
    }

    [Theory]
    [InlineData(0, false, null)]
    [InlineData(0, true, "Нет сети — работаем с сохранёнными данными.")]
    [InlineData(2, true, "Нет сети · в очереди 2 — отправим, когда появится связь.")]
    [InlineData(3, false, "В очереди на отправку: 3.")]
    public void Sync_hint_names_the_queue_and_the_network(int pending, bool offline, string? expected) =>
        Assert.Equal(expected, Formats.SyncHint(pending, offline));

    [Theory]
    [InlineData(403, "Business is suspended.", true)]
    [InlineData(403, "Business NOT ACTIVE", true)]
    [InlineData(403, "Forbidden", false)]
    [InlineData(401, "suspended", false)]
    public void Only_a_403_naming_suspension_is_a_suspended_business(int code, string body, bool expected) =>
        Assert.Equal(expected, AuthFlow.IsSuspendedBusiness(code, body));
}

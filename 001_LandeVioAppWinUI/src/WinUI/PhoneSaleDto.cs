namespace LandeVio.App.WinUI;

/// <summary>
/// A sale the phone made on its own and sends to the till. PaymentMethod is "Cash", "Card",
/// "Refund" for a return, or "Debt:Name" for a sale on credit; Paid is what was taken now.
/// </summary>
internal sealed record PhoneSaleDto(
    Guid Id,
    DateTimeOffset CompletedAtUtc,
    PhoneSaleLineDto[]? Lines,
    decimal Discount,
    decimal Paid,
    decimal TenderedCash,
    string PaymentMethod);

/// <summary>
/// The till's answer to a phone sale. Persisted means it is booked, Duplicate that it
/// was booked before, Reject that it must not be booked; on Failed the phone keeps it and resends.
/// </summary>
internal enum PhoneSaleAck
{
    Persisted,
    Duplicate,
    Reject,
    Failed
}

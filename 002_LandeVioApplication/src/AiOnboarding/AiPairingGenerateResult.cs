namespace LandeVio.Application.AiOnboarding;

/// <summary>A one-time pairing code for the AI assistant, valid until ExpiresAtUtc.</summary>
public sealed record AiPairingGenerateResult(string Code, DateTimeOffset ExpiresAtUtc);

/*
 * Immutable record describing one release: version, channel, download link, SHA-256 hash, optional
 * notes and required flag.
 */
namespace LandeVio.Application.Billing;

public sealed record UpsertReleaseRequest(
    string Version,
    string Channel,
    string DownloadUrl,
    string Sha256,
    string? ReleaseNotes,
    bool IsRequired);

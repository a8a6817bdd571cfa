/*
 * Request record for one web event: a required event type plus an optional path and file name.
 */
namespace LandeVio.Application.Admin;

public sealed record TrackWebEventRequest(
    string EventType,
    string? Path,
    string? FileName);

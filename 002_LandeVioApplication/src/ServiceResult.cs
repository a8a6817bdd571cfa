namespace LandeVio.Application;

/// <summary>Outcome of a service call: the value on success, else the error shown to the user.</summary>
public sealed record ServiceResult<T>(bool Succeeded, T? Value, string? Error);

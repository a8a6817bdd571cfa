namespace LandeVio.Application.Importing;

/// <summary>
/// Rows may be shorter or longer than Headers and cells may be null.
/// </summary>
public sealed record ImportSheet(string Name, IReadOnlyList<string> Headers, IReadOnlyList<IReadOnlyList<string?>> Rows);

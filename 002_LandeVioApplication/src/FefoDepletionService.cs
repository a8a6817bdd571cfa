/*
 * Immutable records carry lot stock levels and sale lines in, and per-lot quantity deltas and
 * shortfalls out, bundled together as one depletion plan.
 */
namespace LandeVio.Application;

using System;
using System.Collections.Generic;
using LandeVio.Domain;

public sealed record FefoLotView(Guid LotId, Guid ProductId, DateOnly? ExpirationDate, DateTimeOffset ReceivedAtUtc, decimal QuantityBase);

public sealed record FefoSaleLine(Guid LineId, Guid ProductId, decimal QuantityBase, bool IsReturn);

public sealed record FefoLotChange(Guid LineId, Guid ProductId, Guid LotId, decimal Delta);

/// <summary>
/// Keeps the requested delta beside the delta actually applied for the same sale line.
/// </summary>
public sealed record FefoShortfall(Guid LineId, Guid ProductId, decimal RequestedDelta, decimal AppliedDelta);

public sealed record FefoDepletionPlan(IReadOnlyList<FefoLotChange> Changes, IReadOnlyList<FefoShortfall> Shortfalls);

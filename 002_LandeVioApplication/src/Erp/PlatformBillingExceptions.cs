namespace LandeVio.Application.Erp;

/// <summary>Activating one more store would exceed the plan's store cap.</summary>
public sealed class PlanLimitExceededException : InvalidOperationException
{
    /// <summary>
    /// Code of the plan whose store cap was reached.
    /// </summary>
    public string PlanCode { get; }
    /// <summary>
    /// The cap that activating one more store would exceed.
    /// </summary>
    public int MaxStores { get; }
}

/// <summary>More active stores than paid slots.</summary>
public sealed class StoreSlotLimitExceededException : InvalidOperationException
{
    /// <summary>
    /// Number of paid store slots that the active store count went beyond.
    /// </summary>
    public int PaidSlots { get; }
}

namespace LandeVio.Domain;

/// <summary>A broken business rule; the message is meant for the user.</summary>
public class LandeVioDomainException : Exception
{
    public LandeVioDomainException(string message) : base(message)
    {
    }
}

/// <summary>Stock would cover the request only by counting expired lots.</summary>
public sealed class ExpiredInventoryException : LandeVioDomainException
{
    public ExpiredInventoryException(string message) : base(message)
    {
    }
}

/// <summary>Usable stock does not cover the requested quantity.</summary>
public sealed class InsufficientInventoryException : LandeVioDomainException
{
    public InsufficientInventoryException(string message) : base(message)
    {
    }
}

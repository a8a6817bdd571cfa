namespace LandeVio.Application;

/// <summary>
/// The cloud API refused a request by one of its rules; the message is the server's text, meant
/// for the user.
/// </summary>
public sealed class ApiRuleException : Exception
{
    public ApiRuleException(string message) : base(message)
    {
    }
}

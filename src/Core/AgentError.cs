namespace MiteTec.Agent.Core;

/// <summary>
/// Exception that carries a machine error code next to its message.
/// </summary>
public sealed class AgentError : Exception
{
    public string Code { get; }
}

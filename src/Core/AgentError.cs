/*
 * Exception that carries a machine error code, which doubles as the message when none is given.
 */
namespace MiteTec.Agent.Core;

public sealed class AgentError : Exception
{
    public string Code { get; }

    public AgentError(string code, string? message = null) : base(message ?? code) => Code = code;
}

/*
 * An ApplicationException subtype that carries only a message, which may be null.
 */
namespace TypinatorExpansion.Exceptions;

public class CoreLibException : ApplicationException
{
    public CoreLibException(string? message) : base(message) { }
}

/*
 * Exception whose message is an error code, paired with a numeric status.
 */
namespace AldaLio.Core;

public sealed class CloudException(string code, int status) : Exception(code)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

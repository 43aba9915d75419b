/*
 * An exception that carries a rewrite failure message and a Reportable flag, which defaults to
 * true.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AldaLio.Core;

public sealed class RewriteException : Exception
{
    public bool Reportable { get; }
    public RewriteException(string message, bool reportable = true) : base(message) => Reportable = reportable;
}

/*
 * Carries an HTTP-style response: a status code plus optional body bytes, content type, content
 * disposition and extra headers, all set only at initialization.
 */
using System.Collections.Generic;

namespace Kebab.DalnoLor;

public sealed class BrokerProxyResult
{
    public int StatusCode { get; init; }
    public string? ContentType { get; init; }
    public byte[]? Body { get; init; }
    public string? ContentDisposition { get; init; }
    public IReadOnlyDictionary<string, string>? Headers { get; init; }
}

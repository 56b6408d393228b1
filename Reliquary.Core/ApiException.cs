/*
 * Wraps a failed API response's HTTP status, optional error code and message into an exception.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Reliquary.Core;

/// Ошибка API ⇒ Unauthenticated для 401.
public sealed class ApiException(HttpStatusCode status, string? code, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public string? Code { get; } = code;
    /// <summary>
    /// True only for status 401.
    /// </summary>
    public bool Unauthenticated => Status == HttpStatusCode.Unauthorized;
}

/*
 * Immutable records hold token pairs with their expiry times and account, sender and card data,
 * and an IOException subtype carries an HTTP status with a code string.
 */
using System;
using System.IO;
using System.Net;

namespace TeldeNor.Core;

public sealed record HomeTokens(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset ExpiresAt,
    DateTimeOffset RefreshExpiresAt);

public sealed record HomeProfile(Guid AccountId);
public sealed record HomeSenderProfile(string SenderName, string SuggestedName);
public sealed record CloudCard(string Id, string Name, DateTimeOffset LastConnectedAt, DateTimeOffset? NameChangedAt);

/// <summary>
/// The code string also serves as the exception's Message, because it is passed to the IOException
/// base constructor.
/// </summary>
public sealed class HomeApiException(HttpStatusCode status, string code) : IOException(code)
{
    public HttpStatusCode Status { get; } = status;
    public string Code { get; } = code;
}

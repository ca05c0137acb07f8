/*
 * The Hostinger OAuth wire shapes and their System.Text.Json context: client registration, the
 * token answer (snake_case fields) and the token as this computer stores it.
 */
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Hostinger;

internal sealed record HostingerOAuthTokenResponse(
    [property: JsonPropertyName("access_token")] string? AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_in")] long? ExpiresIn,
    [property: JsonPropertyName("token_type")] string? TokenType = null);

[JsonSerializable(typeof(HostingerOAuthRegisterRequest))]
[JsonSerializable(typeof(HostingerOAuthRegisterResponse))]
[JsonSerializable(typeof(HostingerOAuthTokenResponse))]
[JsonSerializable(typeof(StoredHostingerToken))]
internal sealed partial class HostingerOAuthSerializerContext : JsonSerializerContext;

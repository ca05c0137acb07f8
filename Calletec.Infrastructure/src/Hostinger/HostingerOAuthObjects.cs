/*
 * JSON shapes for the client registration call. Each property is mapped to its snake_case field
 * name, such as client_name.
 */
using System.Text.Json.Serialization;

namespace Calletec.Infrastructure.Hostinger;

internal sealed record HostingerOAuthRegisterRequest(
    [property: JsonPropertyName("client_name")] string ClientName,
    [property: JsonPropertyName("redirect_uris")] string[] RedirectUris);

internal sealed record HostingerOAuthRegisterResponse(
    [property: JsonPropertyName("client_id")] string? ClientId);

/*
 * Describes one cloud start and derives its render choice. RenderChoiceFor compares the kind
 * ordinally with render, so Render gets no choice. For render, true gives europe, false gives
 * fastest and null leaves the choice null; any other kind always gets null.
 */
using System.Text.Json;
using Calletec.Core.Cloud;

namespace Calletec.Infrastructure.Cloud;

/// <summary>Cloud start request; account-bound, never GitHub-account-owned.</summary>
public sealed class CalletecSecureCloudStartRequest
{
    /// <summary>The one kind that carries a render choice.</summary>
    public const string RenderKind = "render";

    /// <summary>Wire words shared with the control plane.</summary>
    public const string RenderChoiceEurope = "europe";
    public const string RenderChoiceFastest = "fastest";

    /// <summary>
    /// The kind passed to RenderChoiceFor when RenderChoice is derived; it is compared
    /// case-sensitively.
    /// </summary>
    public required string Kind { get; init; }
    public required string Tier { get; init; }
    public required CalletecCloudPlacement Placement { get; init; }
    /// <summary>
    /// An optional raw JSON payload carried as given; null means the start has no input.
    /// </summary>
    public JsonElement? Input { get; init; }

    /// <summary>
    /// Optional lane for the job.
    /// </summary>
    public string? Lane { get; init; }

    /// <summary>The render choice; set only for a <c>render</c> start.</summary>
    public string? RenderChoice { get; init; }

    /// <summary>The render choice for a kind; null unless the kind is
    /// <c>render</c> and a choice was made.</summary>
    public static string? RenderChoiceFor(string kind, bool? europeOnlyChoice)
        => string.Equals(kind, RenderKind, StringComparison.Ordinal)
            ? europeOnlyChoice switch
            {
                true => RenderChoiceEurope,
                false => RenderChoiceFastest,
                _ => null,
            }
            : null;
}

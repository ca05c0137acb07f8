namespace Calletec.Infrastructure.RunPod.Billing;

/// <summary>
/// ServerlessBillingMetadata is the envelope beside the serverless billing rows: the echoed query, the
/// totals, and the record counts — provenance, never a substitute for the rows.
/// </summary>
/// <param name="Query">The query as the feed echoed it back.</param>
/// <param name="Totals">The feed's totals for the window.</param>
/// <param name="RecordCount">How many billing rows the page carried.</param>
/// <param name="UniqueServerlessCount">How many distinct serverless endpoints the rows cover.</param>
public sealed record ServerlessBillingMetadata(
    ServerlessBillingQueryEcho Query,
    ServerlessBillingTotals Totals,
    int RecordCount,
    int UniqueServerlessCount);

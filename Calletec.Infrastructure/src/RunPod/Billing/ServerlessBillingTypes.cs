/*
 * Records model a serverless billing query, the query echoed back with a page, and the page's
 * time-bucket records and totals. AmountForPlanWindow turns a page into a billed amount or a
 * refusal. It checks the scope, then the echoed query, and then either takes the page totals as
 * they are or sums the in-scope records that overlap the window.
 */
using System;
using System.Collections.Generic;

namespace Calletec.Infrastructure.RunPod.Billing
{
    public sealed record ServerlessBillingQueryEcho(DateTimeOffset StartTime, DateTimeOffset EndTime, BillingBucketSize BucketSize, string ServerlessId);
    public sealed record ServerlessBillingPage(IReadOnlyList<ServerlessBillingRecord> Records, ServerlessBillingMetadata Metadata)
    {
        /// <summary>
        /// Refusals are checked in a fixed order: an empty scope first, then missing metadata, then
        /// an endpoint filter, all before any record is read.
        /// </summary>
        public PlanWindowAmount AmountForPlanWindow(DateTimeOffset windowStart, DateTimeOffset windowEnd, PlanEndpointScope scope)
        {
            ArgumentNullException.ThrowIfNull(scope, nameof(scope));
            if (scope.IsEmpty)
            {
                return PlanWindowAmount.Refused(PlanWindowRefusal.PlanHasNoEndpoints);
            }
            ServerlessBillingMetadata metadata = this.Metadata;
            ServerlessBillingQueryEcho echo = metadata?.Query;
            if (metadata is null || echo is null)
            {
                return PlanWindowAmount.Refused(PlanWindowRefusal.PageCarriesNoMetadata);
            }
            // A blank ServerlessId in the echo means the page spans all endpoints, so only a
            // filled one is checked against the scope.
            bool filtered = !string.IsNullOrWhiteSpace(echo.ServerlessId);
            if (filtered && !scope.Covers(echo.ServerlessId))
            {
                return PlanWindowAmount.Refused(PlanWindowRefusal.FilteredToAnotherEndpoint);
            }
            // Page totals are used only when the page was filtered to one endpoint, the scope is a
            // single endpoint, and the echoed window equals the requested one exactly; otherwise
            // the records are summed.
            if (filtered && scope.IsSingle && metadata.Totals is not null && echo.StartTime == windowStart && echo.EndTime == windowEnd)
            {
                return PlanWindowAmount.Billed(metadata.Totals.TotalAmount);
            }
            decimal sum = 0m;
            bool sawRecordInWindow = false;
            decimal spendOutsideWindow = 0m;
            foreach (ServerlessBillingRecord record in this.Records ?? Array.Empty<ServerlessBillingRecord>())
            {
                // Both ranges are half-open, so a record ending at 10:00 misses a window starting
                // at 10:00. A record that overlaps the window only in part still adds its whole
                // amount.
                if (record.StartTime >= windowEnd || record.EndTime <= windowStart)
                {
                    spendOutsideWindow += record.TotalAmount;
                    continue;
                }
                sawRecordInWindow = true;
                // A record without an endpoint id can't be attributed: a zero amount is skipped,
                // and any other amount refuses the whole window.
                if (string.IsNullOrWhiteSpace(record.ServerlessId))
                {
                    if (record.TotalAmount == 0m)
                    {
                        continue;
                    }
                    return PlanWindowAmount.Refused(PlanWindowRefusal.UnattributableSpend);
                }
                if (scope.Covers(record.ServerlessId))
                {
                    sum += record.TotalAmount;
                }
            }
            // With no record in the window, nonzero totals other than the spend of the records
            // outside it mean spend the records can't place, so the result is a refusal, not zero.
            if (!sawRecordInWindow && metadata.Totals is not null && metadata.Totals.TotalAmount != 0m && metadata.Totals.TotalAmount != spendOutsideWindow)
            {
                return PlanWindowAmount.Refused(PlanWindowRefusal.UnattributableSpend);
            }
            return PlanWindowAmount.Billed(sum);
        }
    }
    public sealed record ServerlessBillingQuery(DateTimeOffset? StartTime = null, DateTimeOffset? EndTime = null, BillingBucketSize BucketSize = BillingBucketSize.Day, int? LastN = null, string ServerlessId = null)
    {
        /// <summary>
        /// Converts to UTC first, so 12:00 at +02:00 becomes 10:00:00.000Z.
        /// </summary>
        public static string FormatRfc3339(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        private static string BucketSizeWire(BillingBucketSize size) => size switch
        {
            BillingBucketSize.Hour => "hour",
            BillingBucketSize.Week => "week",
            BillingBucketSize.Month => "month",
            BillingBucketSize.Year => "year",
            _ => "day"
        };
        /// <summary>The billing path with this query's parameters, relative to the control plane's root.</summary>
        public string ToRelativePath()
        {
            var state = new QueryState { query = new System.Text.StringBuilder("billing/serverless"), first = true };
            if (StartTime is { } start) emit("startTime", FormatRfc3339(start), ref state);
            if (EndTime is { } end) emit("endTime", FormatRfc3339(end), ref state);
            emit("bucketSize", BucketSizeWire(BucketSize), ref state);
            if (LastN is { } last) emit("lastN", last.ToString(System.Globalization.CultureInfo.InvariantCulture), ref state);
            if (!string.IsNullOrWhiteSpace(ServerlessId)) emit("serverlessId", ServerlessId, ref state);
            return state.query.ToString();
        }
        private static void emit(string name, string value, ref ServerlessBillingQuery.QueryState state)
        {
            state.query.Append(state.first ? '?' : '&');
            state.first = false;
            state.query.Append(name);
            state.query.Append('=');
            state.query.Append(Uri.EscapeDataString(value));
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct QueryState
        {
            public System.Text.StringBuilder query;
            public bool first;
        }
    }
    public sealed record ServerlessBillingRecord(DateTimeOffset StartTime, DateTimeOffset EndTime, decimal TotalAmount, decimal GpuAmount, decimal CpuAmount, decimal DiskAmount, decimal FeeAmount, string ServerlessId);
    public sealed record ServerlessBillingTotals(decimal TotalAmount, decimal GpuAmount, decimal CpuAmount, decimal DiskAmount, decimal FeeAmount);
}

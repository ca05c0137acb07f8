/*
 * A fixed reading of an account's credits: what is available, what is reserved, and, when known,
 * the list price in US dollars.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Calletec.Core.Cloud;

public sealed record CalletecCloudAllowanceSnapshot(decimal AvailableCredits, decimal ReservedCredits, decimal? ListPriceUsd = null);

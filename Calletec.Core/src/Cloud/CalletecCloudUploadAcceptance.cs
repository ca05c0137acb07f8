using System;

namespace Calletec.Core.Cloud;

/// <summary>An account's acceptance of the cloud-upload wording.</summary>
public sealed record CalletecCloudUploadAcceptance(
    string AccountId,
    string WordingVersion,
    DateTimeOffset AcceptedAt);

/*
 * One manifest problem: its kind, affected component and readable message.
 */
namespace Calletec.Runtime.Manifest;

public sealed record ManifestValidationIssue(
    ManifestValidationIssueKind Kind,
    RuntimeComponent Component,
    string Message);

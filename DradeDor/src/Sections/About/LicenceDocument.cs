/*
 * Equal title and text make two instances equal, and both properties are init-only.
 */
namespace DradeDor.Sections.About;

public sealed record LicenceDocument(string Title, string Text);

/*
 * Two const strings for a refused intimate request: the wording a person sees and a short
 * hyphenated flag term.
 */
namespace Calletec.Core.Policy;

/// <summary>
/// What a person is told when a request for intimate output is refused, and the flag that marks it.
/// </summary>
public static class IntimateOutputRefusal
{
    public const string Copy = "Calletec doesn't make intimate or sexual images. Try describing a different scene.";
    public const string FlagTerm = "intimate-output-disabled";
}

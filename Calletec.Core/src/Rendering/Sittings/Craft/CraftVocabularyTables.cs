/*
 * Provides the private builders that the Craft vocabulary and compatibility tables use to write
 * their data compactly. Each helper wraps one constructor or factory call. Operands name a point,
 * a tagged group, a range or a whole axis. Requirements gather operands, and rows and frames
 * gather requirements. Register properties pair a light-count bound with activity, placement and
 * exposure settings. The class is static and partial, and holds no state.
 */
namespace Calletec.Core.Rendering.Sittings.Craft;

/// <summary>The Craft-side data: the two-axis vocabulary and the
/// compatibility tables, built from vocabulary points, requirements and
/// verdict rows that cite their source sub-table and line.</summary>
internal static partial class CraftVocabularyTables {
    /// <summary>
    /// Short aliases keep table rows terse; note that Ok stands for the Free verdict, not a
    /// separate value.
    /// </summary>
    private const CraftCompatibilityVerdict Ok = CraftCompatibilityVerdict.Free
        ,X    = CraftCompatibilityVerdict.Forbid
        ,Flag = CraftCompatibilityVerdict.Flag;

    /// <summary>One scene requirement as a frame &#x2014; any of the listed
    /// scene points fills it.</summary>
    private static CraftSceneRequirement Frame(params CraftScenePredicate[] anyOf)
        => new(anyOf);
    /// <summary>One compatibility-matrix row, tagged with the sub-table and
    /// line it is read from.</summary>
    private static CraftCompatibilityRow Rule(
        string id, string subTable, int briefLine,
        CraftCompatibilityVerdict verdict,
        IReadOnlyList<CraftRequirement> when,
        string reading, string reason,
        IReadOnlyList<CraftSceneRequirement>? whenScene = null,
        IReadOnlyList<CraftRequirement>? downgradeWhen = null,
        CraftCompatibilityVerdict? downgradedTo = null,
        CraftCompatibilityScope scope = CraftCompatibilityScope.Tuple)
        => new(id, when, whenScene ?? [], verdict,
            downgradeWhen ?? [], downgradedTo, scope,
            new CraftCompatibilitySource(subTable, briefLine), reading, reason);
    /// <summary>A vocabulary point: its axis name and its label.</summary>
    private static CraftOperand On(string axisId, string termId)
        => CraftOperand.Term(axisId, termId);
    /// <summary>A group of points, named by its group tag.</summary>
    private static CraftOperand Tagged(string groupTagId) => CraftOperand.Group(groupTagId);
    /// <summary>
    /// Unlike Tagged, the group tag is read only within the given axis.
    /// </summary>
    private static CraftOperand TaggedOn(string axisId, string groupTagId)
        => CraftOperand.GroupOn(axisId, groupTagId);
    /// <summary>
    /// Spans the given axis from one label to another, passed in that order.
    /// </summary>
    private static CraftOperand Between(string axisId, string fromTermId, string throughTermId)
        => CraftOperand.Range(axisId, fromTermId, throughTermId);
    /// <summary>
    /// Matches every label of the axis without listing them.
    /// </summary>
    private static CraftOperand EveryTermOf(string axisId) => CraftOperand.WholeAxis(axisId);
    /// <summary>
    /// Builds one requirement from the operands passed as anyOf.
    /// </summary>
    private static CraftRequirement Needs(params CraftOperand[] anyOf) => new(anyOf);
    /// <summary>
    /// The two light bounds are packed into one CraftLightSourceCount; flags default to false and
    /// exposure to Open, so callers name only what differs.
    /// </summary>
    private static CraftRegisterProperties Props(
        int minimumLights, int maximumLights,
        CraftActivityExpectation activity,
        bool centred = false, bool marginal = false, bool mark = false,
        CraftExposureGate exposure = CraftExposureGate.Open) =>
        new(new CraftLightSourceCount(minimumLights, maximumLights), activity, centred, marginal, mark, exposure);
}

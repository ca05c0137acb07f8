/*
 * Declaration order is the precedence order, with EnvironmentVariable highest, so moving a member
 * changes which source a profile folder is read from. Each rung names one source, and the remarks
 * on the members give the rules that keep a rung from being used, such as an ephemeral image never
 * being stored as the root.
 */
namespace Calletec.Infrastructure.Journal;

/// <summary>
/// Where a profile's folder was read from, in the order the plan fixes.
///
/// The order is the point: an ephemeral application image is never retained as
/// a profile root, the sibling folder outranks everything under the old path,
/// and a synced copy comes last because it is convenience rather than fact.
/// </summary>
public enum ProfileRung
{
    /// <summary>
    /// A setup environment variable, outranking everything: its consumers run
    /// against the directory it names, and nothing replaces it mid-run.
    /// </summary>
    EnvironmentVariable,

    /// <summary>
    /// An application image, bootable single-file packaging extraction, or known
    /// setup tree. This is never persisted as the profile root.
    /// </summary>
    EphemeralAppImage,

    /// <summary>The folder beside the old roaming identity: the product's stored path for every version before 0.52, through its interim reissue.</summary>
    Sibling,

    /// <summary>The identity kept through every interim 0.52-0.54 build, whose data already lives there.</summary>
    OldHome,

    /// <summary>A Renew or repair never deletes the previous working installation — it moves that data aside to be restored if the rebuild fails.</summary>
    RepairRollback,

    /// <summary>A fresh installation's own data home.</summary>
    DataHome,

    /// <summary>
    /// Data an older version left beside its installation when it was removed:
    /// the setup program may move it here once it has asked the owner.
    /// Nothing reads the folder without that answer — silently adopting what the
    /// machine already holds is exactly what this rung exists to avoid.
    /// </summary>
    KeptTree,
    /// <summary>
    /// LegacyPackId ranks below KeptTree and above Roaming in the fixed order.
    /// </summary>
    LegacyPackId,
    /// <summary>
    /// Roaming sits after every other source, matching the rule that a synced copy ranks last
    /// because it is convenience rather than fact.
    /// </summary>
    Roaming,
    /// <summary>
    /// Fresh is the final rung and ranks below every source that names an existing folder, Roaming
    /// included.
    /// </summary>
    Fresh,
}

/*
 * Holds one gauge row as an immutable record whose derived properties size the gauge and join the
 * row's spoken name.
 */
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;

using DradeDor.Onboarding;

namespace DradeDor.Sections.Machine;

/// <summary>
/// One measured row: a label, the reading beside its gauge, and an
/// optional note.
/// </summary>
public sealed record MachineReading(
    string Label,
    string Figure,
    MachineGauge Gauge,
    string Note = null)
{
    /// <summary>The bare gauge's height, for rows with no marked lines.</summary>
    public const double BareGaugeHeight = 12;

    /// <summary>The lined gauge's height, for rows whose gauge carries marked lines.</summary>
    public const double LinedGaugeHeight = 30;

    public bool HasNote => Note is not null;

    /// <summary>Taller when the gauge carries marked lines.</summary>
    public double GaugeHeight => Gauge.Lines.Count > 0 ? LinedGaugeHeight : BareGaugeHeight;

    /// <summary>
    /// Empty parts are skipped, so a row with no note is spoken as its label and figure only.
    /// </summary>
    public string SpokenName =>
        string.Join(", ", new[] { Label, Figure, Note }
            .Where(part => !string.IsNullOrEmpty(part)));
}

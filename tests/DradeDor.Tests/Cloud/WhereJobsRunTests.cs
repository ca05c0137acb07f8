/*
 * Checks the `WhereJobsRunViewModel` row against a stub placement store that starts Europe-only
 * and raises `EuropeOnlyChanged` on each set. Setting `IsFastestAvailable` on the row is expected
 * to write false to the store, flip `IsEuropeOnly` and raise a property change.
 */
using Calletec.Core.Cloud;
using DradeDor.Sections.CloudRegion;

namespace DradeDor.Tests.Cloud;

/// <summary>Where Calletec Cloud renders run, as Settings keeps it.</summary>
public sealed class WhereJobsRunTests
{
    private sealed class Placement : ICalletecCloudPlacementStore
    {
        public bool EuropeOnly { get; private set; } = true;

        public event EventHandler? EuropeOnlyChanged;

        public void SetEuropeOnly(bool europeOnly)
        {
            EuropeOnly = europeOnly;
            EuropeOnlyChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    [Fact]
    public void Choosing_the_fastest_region_is_kept_and_the_two_choices_stay_opposite()
    {
        var placement = new Placement();
        // Built with the stub store and a null second dependency, and disposed when the test ends.
        using var row = new WhereJobsRunViewModel(placement, null);
        var raised = new List<string?>();
        row.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        Assert.True(row.ShowRenderChoice);
        Assert.True(row.IsEuropeOnly);

        // `IsFastestAvailable` and `IsEuropeOnly` are opposite views of the one stored value.
        row.IsFastestAvailable = true;

        Assert.False(placement.EuropeOnly);
        Assert.False(row.IsEuropeOnly);
        Assert.Contains(nameof(WhereJobsRunViewModel.IsFastestAvailable), raised);
        Assert.Equal("Trainings always run in your account's home region.", row.TrainingLockedText);
    }
}

/*
 * A screen that gives its tab a name of its own (the likeness being made, for one), which the rail
 * shows in place of the tab's label unless the tab keeps its label.
 */
using System.ComponentModel;

namespace DradeDor.Sections.Work;

/// <summary>A screen that names the tab it stands in.</summary>
public interface INamesItsTab : INotifyPropertyChanged
{
    /// <summary>The name the tab carries; blank leaves the tab's own label.</summary>
    string TabName { get; }
}

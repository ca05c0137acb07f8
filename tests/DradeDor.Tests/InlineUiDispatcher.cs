using DradeDor.Navigation;

namespace DradeDor.Tests;

/// <summary>A dispatcher that runs each posted action at once, on the calling thread.</summary>
internal sealed class InlineUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => true;

    public void Post(Action action) => action();
}

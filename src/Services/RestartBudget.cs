namespace PelraTia.App.Services;

/// <summary>How often the bundled engine is started again after it died: three times, then no more.</summary>
public sealed class RestartBudget
{
    private const int Budget = 3;

    public int Used { get; private set; }

    /// <summary>Takes one restart; false once all three are used.</summary>
    public bool TryTake()
    {
        if (Used >= Budget) return false;
        Used++;
        return true;
    }
}

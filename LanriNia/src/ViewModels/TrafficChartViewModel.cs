using CommunityToolkit.Mvvm.ComponentModel;
using LanriNia.Common;

namespace LanriNia.ViewModels;

/// <summary>
/// One traffic chart: the value that the selector takes from each DataCounter period.
/// </summary>
internal partial class TrafficChartViewModel : ObservableObject
{
    private readonly DataCounter _dataCounter;
    private readonly Func<DatePeriodInfo, long> _selector;

    [ObservableProperty] private string name;

    /// <summary>
    /// Total of the periods shown, as a friendly byte amount.
    /// </summary>
    [ObservableProperty] private string amount = TextHelper.BytesToFriendlyString(0);

    public TrafficChartViewModel(DataCounter dataCounter, Func<DatePeriodInfo, long> selector, string name)
    {
        _dataCounter = dataCounter;
        _selector = selector;
        this.name = name;
    }

    /// <summary>
    /// One value per period, oldest first; also updates Amount.
    /// </summary>
    public long[] ExtractStatistics()
    {
        var values = _dataCounter.Periods.Select(_selector).ToArray();
        Amount = TextHelper.BytesToFriendlyString(values.Sum());
        return values;
    }
}

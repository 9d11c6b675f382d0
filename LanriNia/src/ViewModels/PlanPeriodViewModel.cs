/*
 * One billing option of a plan, whose PlanPeriodId is sent when payment links are requested.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LanriNia.ViewModels;

internal partial class PlanPeriodViewModel : ObservableObject
{
    public int PlanPeriodId { get; set; }

    [ObservableProperty]
    private decimal price;

    [ObservableProperty]
    private int periodDays;

    [ObservableProperty]
    private string periodName;
}

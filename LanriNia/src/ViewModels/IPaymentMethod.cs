/*
 * Describes a payment option with a name and an optional icon. Buy asynchronously purchases a plan
 * period through the remote client service.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanriNia.Services;
using System.Windows.Media;

namespace LanriNia.ViewModels;

interface IPaymentMethod
{
    string Name { get; }
    ImageSource? Icon { get; }

    Task Buy(RemoteClientService remoteClient, PlanViewModel planViewModel, PlanPeriodViewModel planPeriod);
}

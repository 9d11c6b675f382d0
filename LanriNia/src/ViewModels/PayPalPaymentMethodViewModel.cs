/*
 * Payment option shown as "PayPal". Buy requests a subscription link for the plan id and
 * PlanPeriodId and turns a null or failed response into a UserException. A returned link is opened
 * in the default browser, then Buy waits three seconds before completing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LanriNia.Common;
using LanriNia.Services;
using BeldaRo.Common;
using System.Net.Mail;
using BeldaRo.Common.Client;

namespace LanriNia.ViewModels;

internal class PayPalPaymentMethodViewModel : IPaymentMethod
{
    public PayPalPaymentMethodViewModel()
    {
        this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/Icons/paypal32.png"));
    }

    public string Name => "PayPal";

    public System.Windows.Media.ImageSource Icon { get; private set; }

    public async Task Buy(RemoteClientService remoteClient, PlanViewModel planViewModel, PlanPeriodViewModel planPeriod)
    {
        var response = await remoteClient.GeneratePayPalSubscriptionLink(planViewModel.Id, planPeriod.PlanPeriodId);
        if (response?.Success != true)
        {
            throw new UserException("Unable to create PayPal subscription link");
        }

        // A successful response with an empty link opens nothing but still waits.
        if (!string.IsNullOrEmpty(response.Link))
        {
            ProcessHelper.OpenWebBrowserLink(response.Link);
        }
        // The three-second wait keeps Buy's task pending after the browser opens.
        await Task.Delay(3000);
    }
}

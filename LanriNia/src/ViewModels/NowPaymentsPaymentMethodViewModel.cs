/*
 * Payment option shown as "Crypto". Buy asks the remote client for a NOWPayments invoice link for
 * the chosen plan and period. A null or unsuccessful response becomes a UserException, and a
 * returned link is opened in the browser.
 */
using LanriNia.Common;
using LanriNia.Services;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanriNia.ViewModels;

internal class NowPaymentsPaymentMethodViewModel : IPaymentMethod
{
    public NowPaymentsPaymentMethodViewModel()
    {
        this.Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/crypto32.png"));
    }

    public string Name => "Crypto";

    public ImageSource Icon { get; private set; }

    public async Task Buy(RemoteClientService remoteClient, PlanViewModel planViewModel, PlanPeriodViewModel planPeriod)
    {
        var response = await remoteClient.GenerateNowPaymentsInvoiceLink(planViewModel.Id, planPeriod.PlanPeriodId);
        // A null response also lands here, so response is non-null past this check.
        if (response?.Success != true)
        {
            throw new UserException("Unable to create NOWPayments subscription link");
        }

        if (!string.IsNullOrEmpty(response.Link))
        {
            ProcessHelper.OpenWebBrowserLink(response.Link);
        }
        // Holds the returned task open for three seconds after the browser is launched.
        await Task.Delay(3000);
    }
}

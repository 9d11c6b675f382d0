/*
 * Loads the signed-in account's subscription, the available plans and their priced periods from
 * the remote client, and maps them into plan view models for the settings screen. UpdateData is
 * the single refresh path: OnLoad, each timer tick and an applied email edit all go through it.
 * UpdateData clears ErrorMessage and wraps the fetch in ShowProgress. Buy hands the chosen plan
 * and period to the selected payment method and shows progress on that plan only. A dispatcher
 * timer repeats the refresh every five minutes after OnLoad, and Back stops it when leaving the
 * screen.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using BeldaRo.Common.Client;
using LanriNia.Helpers;
using LanriNia.Services;
using Serilog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace LanriNia.ViewModels
{
    /// <summary>
    /// Account settings view model
    /// </summary>
    internal partial class AccountSettingsViewModel : ObservableObject, IContentViewModel
    {
        /// <summary>
        /// Storage service
        /// </summary>
        private StorageService _storageService;

        /// <summary>
        /// Api client that is used to get access token
        /// </summary>
        private RemoteClientService _remoteClientService;

        /// <summary>
        /// Watcher that is used to update account information
        /// </summary>
        private DispatcherTimer? _watcher;

        /// <summary>
        /// Constructor
        /// </summary>
        public AccountSettingsViewModel(RemoteClientService remoteClientService, StorageService storageService)
        {
            _remoteClientService = remoteClientService;
            _storageService = storageService;

            // Three empty placeholder plans give the view items to render before the first
            // UpdateData replaces the whole collection.
            Plans = new ObservableCollection<PlanViewModel>(Enumerable.Range(0, 3).Select(_ => new PlanViewModel()));
            // Order matters: UpdateData assigns PaymentMethods.FirstOrDefault() to every plan, so
            // the PayPal entry becomes each plan's default selection.
            PaymentMethods = new IPaymentMethod[]
            {
                new PayPalPaymentMethodViewModel(),
                new NowPaymentsPaymentMethodViewModel()
            };
        }

        /// <summary>
        /// Observable property for show progress
        /// </summary>
        [ObservableProperty]
        private bool _showProgress;

        /// <summary>
        /// Observable property account email
        /// </summary>
        [ObservableProperty]
        private string _accountEmail = string.Empty;

        /// <summary>
        /// Observable property account name
        /// </summary>
        [ObservableProperty]
        private string _accountName = string.Empty;

        /// <summary>
        /// Observable property for payment methods
        /// </summary>
        [ObservableProperty]
        private IPaymentMethod[]? _paymentMethods;

        /// <summary>
        /// Subscription start time
        /// </summary>
        [ObservableProperty]
        private DateTime _subscriptionFrom;

        /// <summary>
        /// Observable property for error message
        /// </summary>
        [NotifyPropertyChangedFor(nameof(HasError))]
        [ObservableProperty]
        private string _errorMessage = string.Empty;

        /// <summary>
        /// Return true indicating whether an error exists
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        /// <summary>
        /// Flag indicating whether the subscription is expired or not
        /// </summary>
        [ObservableProperty]
        private bool _isSubscriptionExpired;

        /// <summary>
        /// Plans property
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PlanViewModel> _plans;

        /// <summary>
        /// Back to main frame
        /// </summary>
        [RelayCommand]
        private async Task Back()
        {
            // The timer is stopped only after navigation completes, so no refresh runs for a
            // screen that is gone; a later OnLoad starts it again.
            await Ioc.Default.GetService<MainViewModel>().GoTo<StarterViewModel>();
            StopWatcher();
        }

        /// <summary>
        /// Buy command
        /// </summary>
        [RelayCommand]
        private async Task Buy((PlanPeriodViewModel, PlanViewModel, IPaymentMethod) parameters)
        {
            // The tuple is assembled by the view. The plan in it is the one whose subscribe
            // progress flag is toggled below.
            var (periodVm, planVm, paymentVm) = parameters;

            planVm.ShowSubscribeProgress = true;
            // Clearing first keeps an earlier failure message from staying visible after a
            // successful purchase.
            ErrorMessage = string.Empty;

            try
            {
                await paymentVm.Buy(_remoteClientService, planVm, periodVm);
            }
            catch (Exception ex)
            {
                Log.Logger.Error(ex, "Unable to generate Subscription link");
                ErrorMessage = $"Unable to generate Subscription link";
            }
            finally
            {
                // Runs whether Buy succeeded or threw, so the plan's progress indicator never
                // stays on.
                planVm.ShowSubscribeProgress = false;
            }
        }

        /// <summary>
        /// Edit email command
        /// </summary>
        [RelayCommand]
        private async Task EditEmail()
        {
            var result = await Ioc.Default.GetService<MainViewModel>().ShowDialog<EditEmailDialogViewModel>(new EditEmailDialogViewModel()
            {
                Email = AccountEmail,
                Name = AccountName
            });

            // A cancelled dialog skips the reload and leaves the shown data as it was.
            if (result.ChangesApplied)
            {
                await UpdateData();
            }
        }

        /// <summary>
        /// Update data
        /// </summary>
        private async Task UpdateData()
        {
            ErrorMessage = string.Empty;
            ShowProgress = true;

            try
            {
                // The three requests run one after another, and all of them finish before any
                // result is checked.
                var userInfoResponse = await _remoteClientService.GetUserSubscription();
                var plansResponse = await _remoteClientService.GetPlans();
                var planPeriodsResponse = await _remoteClientService.GetPlanPeriods();

                // "?.Success != true" treats a null response and a false Success alike. On the
                // first failure the method sets a message and returns, so the previous Plans and
                // account fields stay on screen; the finally block still hides progress.
                if (userInfoResponse?.Success != true)
                {
                    ErrorMessage = "Unable to get information about account";
                    return;
                }

                if (plansResponse?.Success != true)
                {
                    ErrorMessage = "Unable to get information about available plans";
                    return;
                }

                if (planPeriodsResponse?.Success != true)
                {
                    ErrorMessage = "Unable to get information about available prices";
                    return;
                }

                var userInfo = userInfoResponse.Result;
                var plans = plansResponse.Result;

                // Compared with the current UTC time. For example, ExpiresAt one minute in the
                // past makes the subscription expired.
                var isSubscriptionExpired = userInfoResponse.Result.ExpiresAt < DateTime.UtcNow;

                IsSubscriptionExpired = isSubscriptionExpired;

                // Each plan receives only the periods whose PlanId matches its Id, and IsTrial is
                // set when any of those periods costs 0. IsUsed applies only to the plan matching
                // the user's PlanId, and IsExpired additionally needs the expiry check. For a user
                // on plan 2 with an expired subscription, plan 2 gets IsUsed and IsExpired true,
                // and every other plan gets both false.
                Plans = new ObservableCollection<PlanViewModel>(plans.Select(p => new PlanViewModel()
                {
                    Id = p.Id,
                    Name = p.Name,
                    Description = p.Description,
                    PlanPeriods = planPeriodsResponse.Result
                        .Where(x => x.PlanId == p.Id)
                        .Select(planPeriod => new PlanPeriodViewModel()
                        {
                            PeriodDays = planPeriod.BillingCycleDays,
                            PeriodName = planPeriod.Name,
                            Price = Convert.ToDecimal(planPeriod.Price),
                            PlanPeriodId = planPeriod.Id
                        }).ToArray(),
                    DevicesLimit = p.DevicesLimit,
                    IsUsed = p.Id == userInfo.PlanId,
                    IsExpired = p.Id == userInfo.PlanId && isSubscriptionExpired,
                    IsTrial = planPeriodsResponse.Result.Any(pp => pp.PlanId == p.Id && pp.Price == 0),
                    IsEnabled = true,
                    SelectedPaymentMethod = PaymentMethods.FirstOrDefault()
                }));

                AccountName = userInfo.Name;

                // A null email becomes an empty string, so AccountEmail stays non-null like its
                // initial value.
                AccountEmail = userInfo.Email ?? string.Empty;

                // Converted to local time before display.
                SubscriptionFrom = userInfo.StartsAt.ToLocalTime().DateTime;

                // The name is persisted only after every field is set. If the save throws, the
                // catch below handles it the same way as a failed request.
                await _storageService.SaveObject(AccountName, Models.StorageServiceKeys.AccountName);
            }
            catch (Exception ex)
            {
                // Any exception from the requests, the mapping or the save is logged, and only a
                // generic message reaches the UI.
                Log.Logger.Error(ex, "Unable to retrieve account information from server");
                ErrorMessage = $"Unable to retrieve account information from server";
            }
            finally
            {
                ShowProgress = false;
            }
        }

        /// <summary>
        /// Start watcher
        /// </summary>
        private void StartWatcher()
        {
            // The timer is created and Tick subscribed once. Repeated OnLoad calls therefore reuse
            // it instead of attaching another handler.
            if (_watcher == null)
            {
                _watcher = new DispatcherTimer();
                _watcher.Tick += WatcherTick;
                _watcher.Interval = TimeSpan.FromMinutes(5);
            }
            _watcher.Start();
        }

        /// <summary>
        /// Stop watcher
        /// </summary>
        private void StopWatcher()
        {
            _watcher?.Stop();
        }

        /// <summary>
        /// Watcher tick
        /// </summary>
        private async void WatcherTick(object sender, EventArgs e)
        {
            // An async void handler is required by the Tick signature; UpdateData reports its own
            // failures through ErrorMessage.
            await UpdateData();
        }

        /// <summary>
        /// On load event handler
        /// </summary>
        public async Task OnLoad()
        {
            await UpdateData();
            // Started after the first refresh completes, so the first tick comes five minutes
            // after loading finished.
            StartWatcher();
        }
    }
}

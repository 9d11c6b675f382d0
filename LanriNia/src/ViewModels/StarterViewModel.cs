/*
 * Drives the VPN client's start screen. OnLoad fetches countries from the remote service, puts a
 * best-location entry in front, and restores the saved location and account name from storage.
 * StartOrStop toggles the VPN through VpnClientService and persists a running flag. Status events
 * come back through OnVpnStatusChanged, which builds the traffic charts, places the map pointer,
 * sets the main window title and replaces the status message.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using LanriNia.Common;
using LanriNia.Models;
using LanriNia.Services;
using Serilog;

namespace LanriNia.ViewModels
{
    internal partial class StarterViewModel : ObservableObject, IContentViewModel
    {
        private MainViewModel _mainViewModel;
        private VpnClientService _vpnService;
        private RemoteClientService _remoteClientService;
        private DispatcherService _dispatcherService;
        private StorageService _storageService;
        private ToastNotificationsService _toastNotificationsService;

        /// <summary>
        /// After OnLoad, index 0 holds the best-location entry and the rest are countries in the
        /// order the remote service returned them.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ILocationViewModel> countries = [];

        [ObservableProperty] private ILocationViewModel? selectedLocation;

        [ObservableProperty] private bool isEnabled;

        [ObservableProperty] private bool showProgress;

        [ObservableProperty] private string? accountUserName;

        [ObservableProperty] private bool countriesPopupVisible;

        [ObservableProperty] private bool isLocationSelectorVisible;

        [ObservableProperty] private bool isMapPointerVisible;

        [ObservableProperty] private double mapPointerLongitude;

        [ObservableProperty] private double mapPointerLatitude;

        [RelayCommand]
        public void OpenCountriesPopup()
        {
            // Toggles rather than opens, so one command both shows and hides the popup; picking a
            // location also closes it in OnSelectedLocationChanged.
            CountriesPopupVisible = !CountriesPopupVisible;
        }

        [NotifyPropertyChangedFor(nameof(IsNotStarted))] [ObservableProperty]
        private bool isStarted;

        public bool IsNotStarted => !IsStarted;


        [ObservableProperty] private StateMessageViewModel message;

        [NotifyPropertyChangedFor(nameof(HasStatistics))] [ObservableProperty]
        private TrafficChartViewModel? sentDataViewModel;

        [NotifyPropertyChangedFor(nameof(HasStatistics))] [ObservableProperty]
        private TrafficChartViewModel? receiveDataViewModel;

        /// <summary>
        /// Both charts are created together on Connected and cleared together in StopVpn, so this
        /// is true only while a connection is shown.
        /// </summary>
        public bool HasStatistics => SentDataViewModel != null && ReceiveDataViewModel != null;

        public StarterViewModel(VpnClientService vpnService,
            RemoteClientService remoteClientService, DispatcherService dispatcherService,
            StorageService storageService,
            MainViewModel mainViewModel, ToastNotificationsService toastNotificationsService)
        {
            _vpnService = vpnService;
            _mainViewModel = mainViewModel;
            _remoteClientService = remoteClientService;
            _dispatcherService = dispatcherService;
            _storageService = storageService;
            _toastNotificationsService = toastNotificationsService;
            _vpnService.OnStatusChanged += OnVpnStatusChanged;
        }

        private void OnVpnStatusChanged(VpnClientServiceStatus status, string description)
        {
            // All bound properties change inside the dispatcher callback, and Message is replaced
            // at the end for every status, including Connecting or Error, which have no branch of
            // their own.
            _dispatcherService.Invoke(() =>
            {
                if (status == VpnClientServiceStatus.Connected)
                {
                    // Each chart reads the shared statistic object through its own selector: sent
                    // totals for one, received totals for the other. Assigning both makes
                    // HasStatistics true.
                    SentDataViewModel = new TrafficChartViewModel(_vpnService.Statistic, x => x.TotalSent, "sent");
                    ReceiveDataViewModel =
                        new TrafficChartViewModel(_vpnService.Statistic, x => x.TotalReceived, "load");

                    MapPointerLatitude = _vpnService.SelectedServerInfo!.Latitude;
                    MapPointerLongitude = _vpnService.SelectedServerInfo!.Longitude;
                    // For a server whose CountryName is Germany, the window title becomes "-
                    // Germany"; StopVpn resets it to empty.
                    _mainViewModel.Title = "- " + _vpnService.SelectedServerInfo!.CountryName;

                    IsMapPointerVisible = true;

                    // Toasts appear only while the main window is hidden; with it visible, the
                    // status message alone reports the change.
                    if (!_mainViewModel.IsWindowVisible)
                    {
                        _toastNotificationsService.ShowToast("Connected");
                    }
                }
                else if (status == VpnClientServiceStatus.SubscriptionExpired)
                {
                    // Marks the VPN as not running, so the next StartOrStop starts it again; the
                    // persisted flag is not changed here.
                    IsStarted = false;
                }
                else if (status == VpnClientServiceStatus.Stopped && !_mainViewModel.IsWindowVisible)
                {
                    _toastNotificationsService.ShowToast("Disconnected");
                }

                Message = StateMessageViewModel.FromServiceStatusCode(status, description);
            });
        }

        public async Task OnLoad()
        {
            try
            {
                try
                {
                    // Controls stay disabled and progress is shown while data loads; on any
                    // failure IsEnabled stays false and only the finally block hides the progress.
                    IsEnabled = false;
                    ShowProgress = true;
                    var countriesResult = await _remoteClientService.GetCountries();

                    // A null result, Success false and Success null all count as failure, because
                    // only an exact true passes this check.
                    if (countriesResult?.Success != true)
                    {
                        throw new UserException("Unable to get countries list. " + countriesResult?.Error);
                    }

                    var bestLocation = new BestLocationViewModel();

                    Countries = new ObservableCollection<ILocationViewModel>(
                        countriesResult.Result.Select(country => new CountryViewModel()
                        {
                            Name = country.Name,
                            Iso3Code = country.IsoCode
                        }));

                    Countries.Insert(0, bestLocation);

                    var serverLocationCode = await _storageService.GetObject(StorageServiceKeys.ServerLocation);
                    AccountUserName = await _storageService.GetObject(StorageServiceKeys.AccountName);

                    // Restores the saved choice by matching Iso3Code against the stored code,
                    // falling back to the best-location entry when none matches. A missing stored
                    // code matches nothing. This assignment also triggers
                    // OnSelectedLocationChanged, which saves the code again.
                    SelectedLocation = Countries.FirstOrDefault(c => c.Iso3Code?.Equals(serverLocationCode) == true) ??
                                       bestLocation;

                    IsLocationSelectorVisible = !IsStarted;
                    IsEnabled = true;
                }
                catch (Exception e)
                {
                    Message = StateMessageViewModel.FromException(e, "Unable to get information about servers");
                    Log.Logger.Error(e, "Unable to get information about servers");
                }
            }
            finally
            {
                ShowProgress = false;
            }
        }

        [RelayCommand]
        private async Task OpenAccountSettings()
        {
            await Ioc.Default.GetService<MainViewModel>().GoTo<AccountSettingsViewModel>(null);
        }

        [RelayCommand]
        private async Task StartOrStop()
        {
            if (IsStarted)
            {
                await StopVpn();
            }
            else
            {
                await StartVpn();
            }
        }

        private async Task StopVpn()
        {
            // Stop is awaited first; if it throws, the flag, charts, title and stored IsStarted
            // value are left unchanged.
            await _vpnService.Stop();
            IsStarted = false;
            SentDataViewModel = null;
            ReceiveDataViewModel = null;
            IsMapPointerVisible = false;
            _mainViewModel.Title = string.Empty;

            IsLocationSelectorVisible = true;

            await _storageService.SaveObject(Convert.ToString(false), StorageServiceKeys.IsStarted);
        }

        private async Task StartVpn()
        {
            IsLocationSelectorVisible = false;
            // With no selection a null code is passed to Start; IsStarted and the stored "True"
            // flag are set only after Start completes.
            await _vpnService.Start(SelectedLocation?.Iso3Code);
            IsStarted = true;

            await _storageService.SaveObject(Convert.ToString(true), StorageServiceKeys.IsStarted);
        }

        partial void OnSelectedLocationChanged(ILocationViewModel? oldValue, ILocationViewModel? newValue)
        {
            // Called by the generated property setter after SelectedLocation changes. A null value
            // is ignored, so clearing the selection neither closes the popup nor overwrites the
            // saved code.
            if (newValue == null)
                return;
            CountriesPopupVisible = false;
            _storageService.SaveObject(newValue.Iso3Code, StorageServiceKeys.ServerLocation);
        }
    }
}

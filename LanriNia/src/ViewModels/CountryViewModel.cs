/*
 * Holds a country's name and ISO3 code as observable properties and builds its icon lazily on
 * first read. The getter first tries an image packed into the executing assembly, then falls back
 * to an image under Defaults.ApiUrl, and caches the first BitmapImage that is created without
 * throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LanriNia.Common;
using LanriNia.Models;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Reflection;

namespace LanriNia.ViewModels;

internal partial class CountryViewModel : ObservableObject, ILocationViewModel
{
    /// <summary>
    /// Stays null until one of the getter's attempts creates an image, so a failed lookup is
    /// retried on the next read.
    /// </summary>
    private BitmapImage _icon;

    [ObservableProperty]
    private string name;

    [ObservableProperty]
    private string iso3Code;

    public ImageSource Icon
    {
        get
        {
            if (_icon == null)
            {
                var assembly = Assembly.GetExecutingAssembly();

                try
                {
                    // For Iso3Code "FRA" this ends in ";component/Assets/Icons/Countries/fra.png";
                    // a null Iso3Code throws here and is swallowed.
                    var builtInLink = "pack://application:,,,/" + assembly.GetName().Name + ";component/Assets/Icons/Countries/" + Iso3Code.ToLower() + ".png";
                    var uriSource = new Uri(builtInLink, UriKind.Absolute);
                    _icon = new BitmapImage(uriSource);
                }
                catch
                {
                }
            }

            if (_icon == null)
            {
                try
                {
                    // TrimEnd keeps a trailing slash in ApiUrl from doubling before "/images".
                    var link = Defaults.ApiUrl.TrimEnd('/') + "/images/Countries/" + Iso3Code.ToLower() + ".png";
                    var uriSource = new Uri(link, UriKind.Absolute);
                    _icon = new BitmapImage(uriSource);
                }
                catch
                {
                }
            }
            return _icon;
        }
    }
}

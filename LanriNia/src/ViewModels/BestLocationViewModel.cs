using CommunityToolkit.Mvvm.ComponentModel;
using BeldaRo.Common.Models;
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LanriNia.ViewModels
{
    /// <summary>
    /// Best location view model
    /// </summary>
    internal class BestLocationViewModel : ObservableObject, ILocationViewModel
    {
        /// <summary>
        /// Provides name of the location
        /// </summary>
        public string Name => "Best location";

        /// <summary>
        /// Provides icon for location
        /// </summary>
        public ImageSource? Icon => new BitmapImage(new Uri("pack://application:,,,/Assets/Icons/world.png"));

        /// <summary>
        /// Provides location ISO 3 code
        /// </summary>
        public string? Iso3Code => null;
    }
}

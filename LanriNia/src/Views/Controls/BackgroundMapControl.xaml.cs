/*
 * Places a pointer element over a background map by turning longitude and latitude into the
 * pointer's left and top margins, using a linear mapping across the control's actual width and
 * height. Longitude, Latitude and IsPointerVisible are dependency properties whose change
 * callbacks move, show or collapse the pointer. Loaded and SizeChanged recompute both margins from
 * the current values, because ActualWidth and ActualHeight are zero before layout and change on
 * resize. Each update writes only its own side of the margin and keeps the other from
 * Pointer.Margin, with right and bottom set to zero.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanriNia.Views.Controls
{
    public partial class BackgroundMapControl : UserControl
    {

        /// <summary>
        /// The callback runs only when the value changes, so while it stays at its default false
        /// the pointer keeps its Visibility from elsewhere.
        /// </summary>
        public static readonly DependencyProperty IsPointerVisibleProperty =
            DependencyProperty.Register(
                nameof(IsPointerVisible),
                typeof(bool),
                typeof(BackgroundMapControl),
                 new PropertyMetadata(false, OnPointerVisibilityChanged)
            );

        public static readonly DependencyProperty LongitudeProperty =
            DependencyProperty.Register(
                nameof(Longitude),
                typeof(double),
                typeof(BackgroundMapControl),
                new PropertyMetadata(0.0, OnLongitudeChanged)
            );
        public static readonly DependencyProperty LatitudeProperty =
            DependencyProperty.Register(
                nameof(Latitude),
                typeof(double),
                typeof(BackgroundMapControl),
                new PropertyMetadata(0.0, OnLatitudeChanged)
            );

        public BackgroundMapControl()
        {
            InitializeComponent();

            SizeChanged += BackgroundMapControl_SizeChanged;
            Loaded += BackgroundMapControl_Loaded;
        }

        private void BackgroundMapControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateLongitude(Longitude);
            UpdateLatitude(Latitude);
        }

        private void BackgroundMapControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateLongitude(Longitude);
            UpdateLatitude(Latitude);
        }

        public bool IsPointerVisible
        {
            get => (bool)GetValue(IsPointerVisibleProperty);
            set => SetValue(IsPointerVisibleProperty, value);
        }

        private static void OnPointerVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not BackgroundMapControl control)
                return;


            control.Pointer.Visibility = ((bool)e.NewValue) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateLongitude(double longitude)
        {
            // Longitude -180 maps to the left edge and 180 to the right. With width 800 and
            // longitude 0 the first term is 400, so a 20-wide pointer gets left margin 390.
            var margin = (longitude + 180) / 360 * ActualWidth - (Pointer.ActualWidth / 2);

            // A NaN or infinite result, as from a NaN coordinate, leaves the margin unchanged.
            if (double.IsRealNumber(margin))
                Pointer.Margin = new Thickness(margin, Pointer.Margin.Top, 0, 0);
        }
        private void UpdateLatitude(double latitude)
        {
            // Latitude 90 maps to the top and -90 to the bottom, then half the pointer height is
            // subtracted to centre it. With height 400 and latitude 45 the first term is 100.
            var margin = (90 - latitude) / 180 * ActualHeight - (Pointer.ActualHeight / 2);

            if (double.IsRealNumber(margin))
                Pointer.Margin = new Thickness(Pointer.Margin.Left, margin, 0, 0);
        }

        public double Longitude
        {
            get => (double)GetValue(LongitudeProperty);
            set => SetValue(LongitudeProperty, value);
        }

        /// <summary>
        /// The callback receives the new value directly and ignores the old one.
        /// </summary>
        private static void OnLongitudeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not BackgroundMapControl control)
                return;

            control.UpdateLongitude((double)e.NewValue);
        }

        public double Latitude
        {
            get => (double)GetValue(LatitudeProperty);
            set => SetValue(LatitudeProperty, value);
        }

        private static void OnLatitudeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not BackgroundMapControl control)
                return;

            control.UpdateLatitude((double)e.NewValue);
        }
    }
}

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LanriNia.Views.Controls
{
    /// <summary>
    /// Skeleton loader control
    /// </summary>
    public sealed partial class SkeletonLoaderControl : ContentControl
    {
        /// <summary>
        /// Is Loading dependency property
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(SkeletonLoaderControl), new PropertyMetadata(false, IsLoadingPropertyChanged));

        /// <summary>
        /// IS RandomLineWidth dependency property
        /// </summary>
        public static readonly DependencyProperty IsRandomLineWidthProperty =
          DependencyProperty.Register(nameof(IsRandomLineWidth), typeof(bool), typeof(SkeletonLoaderControl), new PropertyMetadata(false));

        /// <summary>
        /// Line height dependency property
        /// </summary>
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register(nameof(LineHeight), typeof(double), typeof(SkeletonLoaderControl), new PropertyMetadata(20d));

        /// <summary>
        /// Initializes a new instance of the SkeletonLoaderControl class.
        /// </summary>
        public SkeletonLoaderControl()
        {
            InitializeComponent();
            // Visual states come from the template, which may not be applied yet; OnApplyTemplate
            // sets the state again once it is.
            UpdateVisualState();
            SizeChanged += OnSizeChanged;
        }

        /// <summary>
        /// Size changed event handler
        /// </summary>
        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before the template is applied, or if it lacks PART_RootGrid or RowsControl, no rows
            // are built.
            var rootGrid = GetTemplateChild("PART_RootGrid") as Grid;
            if (rootGrid?.FindName("RowsControl") is not ItemsControl rowsControl)
            {
                return;
            }

            // There is one row per whole LineHeight and never fewer than one: a height of 130 with
            // LineHeight 20 gives 6 rows.
            var linesCount = Math.Max(1, (int)Math.Floor(e.NewSize.Height / LineHeight));
            var random = new Random();
            // Each item is a row width. Rows are rebuilt on every resize, so random widths change
            // each time.
            rowsControl.ItemsSource = Enumerable.Range(0, linesCount)
                .Select(x => IsRandomLineWidth ? ActualWidth * random.Next(5, 10) / 10d : ActualWidth).ToList();
        }

        /// <summary>
        /// Is loading flag indicating whether the control should display loading state or normal state
        /// </summary>
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>
        /// Is loading property changed event handler
        /// </summary>
        private static void IsLoadingPropertyChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            if (sender is not SkeletonLoaderControl control)
            {
                return;
            }

            // Switches without transitions, the same as UpdateVisualState.
            VisualStateManager.GoToState(control, control.GetCurrentVisualStateName(), false);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the line width should be random
        /// </summary>
        public bool IsRandomLineWidth
        {
            get => (bool)GetValue(IsRandomLineWidthProperty);
            set => SetValue(IsRandomLineWidthProperty, value);
        }

        /// <summary>
        /// Gets or sets the height of each line in the skeleton loader
        /// </summary>
        public double LineHeight
        {
            get => (double)GetValue(LineHeightProperty);
            set => SetValue(LineHeightProperty, value);
        }

        /// <summary>
        /// On apply template event handler
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            UpdateVisualState();
        }

        /// <summary>
        /// Gets the current visual state name based on the loading state
        /// </summary>
        private string GetCurrentVisualStateName()
        {
            // These names must match the visual states defined in the control's template.
            return IsLoading ? "Loading" : "Normal";
        }

        /// <summary>
        /// Updates the visual state of the control
        /// </summary>
        private void UpdateVisualState()
        {
            VisualStateManager.GoToState(this, GetCurrentVisualStateName(), false);
        }
    }
}

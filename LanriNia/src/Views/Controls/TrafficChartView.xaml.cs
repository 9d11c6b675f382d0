using LanriNia.ViewModels;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LanriNia.Views.Controls
{
    /// <summary>
    /// Traffic chart view
    /// </summary>
    public partial class TrafficChartView : UserControl
    {
        /// <summary>
        /// View model is used to get the data for the chart
        /// </summary>
        private TrafficChartViewModel? _viewModel;

        /// <summary>
        /// Dispatcher is used to update the chart
        /// </summary>
        private DispatcherTimer _dispatcherTimer = new DispatcherTimer();

        /// <summary>
        /// Initializes a new instance of the TrafficChartView class
        /// </summary>
        public TrafficChartView()
        {
            InitializeComponent();
            // Both Loaded and DataContextChanged may call Start for the same view model; Start
            // ignores the repeat.
            DataContextChanged += TrafficChartView_DataContextChanged;
            Loaded += TrafficChartView_Loaded;
        }

        /// <summary>
        /// Loaded event handler
        /// </summary>
        private void TrafficChartView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is TrafficChartViewModel data)
            {
                Start(data);
            }
        }

        /// <summary>
        /// DataContext changed event handler
        /// </summary>
        private void TrafficChartView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null && e.OldValue is TrafficChartViewModel)
            {
                Stop();
            }

            // Only a change from no DataContext starts drawing; replacing one view model directly
            // with another does not restart here.
            if (e.OldValue == null)
            {
                if (e.NewValue is TrafficChartViewModel data)
                {
                    Start(data);
                }
            }
        }

        /// <summary>
        /// Starts or restarts the timer
        /// </summary>
        private void Start(TrafficChartViewModel newViewModel)
        {
            if (newViewModel == _viewModel)
            {
                return;
            }
            
            _viewModel = newViewModel;

            _dispatcherTimer.Interval = TimeSpan.FromSeconds(5);
            // Removed first, so a restart with another view model keeps one handler.
            _dispatcherTimer.Tick -= DispatcherTimer_Tick;
            _dispatcherTimer.Tick += DispatcherTimer_Tick;
            _dispatcherTimer.Start();

            // Draws at once instead of waiting five seconds for the first tick.
            Update();
        }

        /// <summary>
        /// Timer tick handler
        /// </summary>
        private void DispatcherTimer_Tick(object? sender, EventArgs e) => Update();

        /// <summary>
        /// Stops the timer
        /// </summary>
        private void Stop()
        {
            _dispatcherTimer.Stop();
            // With the model cleared, later ticks draw nothing, and a later Start accepts the same
            // model again.
            _viewModel = null;
        }

        /// <summary>
        /// Updates the chart
        /// </summary>
        private void Update()
        {
            if (_viewModel == null)
            {
                return;
            }

            try
            {
                var real = _viewModel.ExtractStatistics();

                var pointsMain = MainPolyline.Points;
                var pointsSecond = SecondPolyline.Points;

                var width = MainPolyline.ActualWidth;
                var height = MainPolyline.ActualHeight;

                // Points are width / 31 apart, so the last sits at 30/31 of the width: a width of
                // 310 gives x from 0 to 300.
                var pointsCount = 31;
                var stepX = width / pointsCount;
                // The 0.001 floor avoids division by zero when there is no data or all values are
                // zero; the line then lies at the bottom.
                var max = Math.Max(real.Any() ? real.Max() : 0, 0.001);

                var approximatedData = Approximate(real, pointsCount);

                pointsMain.Clear();
                pointsSecond.Clear();

                // The bottom corners close SecondPolyline into an area under the curve;
                // MainPolyline runs 1 unit above it.
                pointsSecond.Add(new Point(0, height));

                for (var i = 0; i < pointsCount; i++)
                {
                    var x = i * stepX;
                    // WPF y grows downward, so the maximum value maps to 0 and zero maps to
                    // height.
                    var y = height - (height * (approximatedData[i] / max));

                    pointsMain.Add(new Point(x, y - 1));
                    pointsSecond.Add(new Point(x, y));
                }

                pointsSecond.Add(new Point(width, height));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Approximates the real values to the output points number
        /// </summary>
        private long[] Approximate(long[] realValues, int outputPointsNumber)
        {
            if (realValues == null || realValues.Length == 0)
                return new long[outputPointsNumber];

            // Линейная интерполяция входных данных
            int realLen = realValues.Length;
            double[] interpolated = new double[outputPointsNumber];
            long[] result = new long[outputPointsNumber];

            // Шаг для интерполяции
            double step = (realLen - 1) / (double)(outputPointsNumber - 1);

            for (int i = 0; i < outputPointsNumber; i++)
            {
                double pos = i * step;
                int leftIdx = (int)Math.Floor(pos);
                // Clamped so the last point, which lands on the last input index, does not read
                // past the end.
                int rightIdx = Math.Min(leftIdx + 1, realLen - 1);
                double weight = pos - leftIdx;

                interpolated[i] = realValues[leftIdx] * (1 - weight) + realValues[rightIdx] * weight;
            }

            // Сглаживание (скользящее среднее)
            int halfWindow = 3; // размер окна ~7 точек
            // The window is cut at the edges, so point 0 averages points 0 to 3 only; averages are
            // truncated to whole numbers.
            for (int i = 0; i < outputPointsNumber; i++)
            {
                int start = Math.Max(0, i - halfWindow);
                int end = Math.Min(outputPointsNumber - 1, i + halfWindow);
                double sum = 0;
                int count = 0;
                for (int j = start; j <= end; j++)
                {
                    sum += interpolated[j];
                    count++;
                }
                result[i] = (long)(sum / count);
            }

            return result;
        }
    }
}

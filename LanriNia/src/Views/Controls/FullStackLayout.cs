/*
 * Panel that gives each child an equal full-width horizontal band of the final height, top to
 * bottom.
 */
using System.Windows;
using System.Windows.Controls;

namespace LanriNia.Views.Controls
{
    class FullStackLayout : Panel
    {
        protected override Size ArrangeOverride(Size finalSize)
        {
            // With no children the loop never runs, so the division by zero is never used.
            var division = finalSize.Height / Children.Count;

            for (int i = 0; i < Children.Count; ++i)
            {
                Children[i].Arrange(new Rect(new Point(0, i * division), new Size(finalSize.Width, division)));
            }

            return finalSize;
        }
    }
}

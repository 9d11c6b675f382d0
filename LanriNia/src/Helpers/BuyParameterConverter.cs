using LanriNia.ViewModels;
using System.Globalization;
using System.Windows.Data;

namespace LanriNia.Helpers;

/// <summary>
/// Joins (period, plan, payment method) into the tuple that the Buy command takes; null until all
/// three are bound.
/// </summary>
internal class BuyParameterConverter : IMultiValueConverter
{
    public object? Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        if (values.Length == 3 && values[0] is PlanPeriodViewModel period && values[1] is PlanViewModel plan && values[2] is IPaymentMethod payment)
        {
            return (period, plan, payment);
        }

        return null;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

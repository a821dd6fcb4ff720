/*
 * WPF binding converters that turn booleans, counts, strings, nulls and enum values into
 * Visibility, brushes and French display labels. They keep no state except
 * CountToVisibilityConverter, whose Invert property is set in markup. Only the three plain boolean
 * converters map back to bool; every other ConvertBack throws NotSupportedException. Unexpected
 * input falls to a default value and does not throw: a value that isn't a bool counts as false.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MelnoVel.App;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives Visible; false, null or any other type collapses the element. Going
    /// back, Hidden maps to false, like Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is Visibility.Visible;
}

public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Mirror of the previous converter: null and non-bool values leave the element visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is Visibility.Collapsed;
}

public sealed class NotNullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Without a parameter, a non-null value gives true == false, so Visible, and null gives
    /// Collapsed; the parameter "invert" swaps both cases.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        (value != null) == (p as string == "invert") ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class AnyTrueToVisibilityConverter : IMultiValueConverter
{
    /// <summary>
    /// Logical OR over the bound values: an empty array, or values such as UnsetValue, count as
    /// false and give Collapsed.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c) =>
        values.Any(v => v is true) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object value, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Both directions negate, so null or any non-bool value yields true either way.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is not true;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is not true;
}

public sealed class AllowedToBrushConverter : IValueConverter
{
    private static readonly Brush Yes = new SolidColorBrush(Color.FromRgb(52, 211, 153));
    private static readonly Brush No = new SolidColorBrush(Color.FromRgb(248, 113, 113));
    /// <summary>
    /// Both brushes are static and shared by every binding; any value other than true gets the No
    /// brush.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? Yes : No;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class KindToBrushConverter : IValueConverter
{
    /// <summary>
    /// Each call creates a new brush with alpha 0x33 (about 20 % opacity); Exact and Precomputed
    /// get their own colors, while every other kind and any non-ResultKind value share the third.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is Core.Models.ResultKind kind
        ? kind switch
        {
            Core.Models.ResultKind.Exact => new SolidColorBrush(Color.FromArgb(0x33, 52, 211, 153)),
            Core.Models.ResultKind.Precomputed => new SolidColorBrush(Color.FromArgb(0x33, 167, 139, 250)),
            _ => new SolidColorBrush(Color.FromArgb(0x33, 251, 191, 36))
        }
        : new SolidColorBrush(Color.FromArgb(0x33, 251, 191, 36));
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Libellés lisibles des énumérations affichées dans l'interface.</summary>
public sealed class LabelConverter : IValueConverter
{
    /// <summary>
    /// Patterns are tested in order; formats go to Skills.FormatName, unlisted values fall back to
    /// ToString, and null becomes an empty string.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value switch
    {
        Core.Strategy.PokerFormat f => Core.Academy.Skills.FormatName(f),
        Core.Models.ResultKind.Exact => "Exact",
        Core.Models.ResultKind.Precomputed => "Pré-calculé",
        Core.Models.ResultKind.Approximate => "Approximatif",
        Core.Permissions.UsageContext.Live => "En direct",
        Core.Permissions.UsageContext.Study => "Étude",
        Core.Permissions.UsageContext.Replay => "Replay",
        Core.Infrastructure.ModuleState.Ready => "Prêt",
        Core.Infrastructure.ModuleState.Starting => "Démarrage",
        Core.Infrastructure.ModuleState.Degraded => "Dégradé",
        Core.Infrastructure.ModuleState.Failed => "Indisponible",
        Core.Infrastructure.ModuleState.Stopped => "Arrêté",
        Core.Infrastructure.ModuleState.NotStarted => "Non démarré",
        Core.Infrastructure.LogLevel.Debug => "Débogage",
        Core.Infrastructure.LogLevel.Info => "Info",
        Core.Infrastructure.LogLevel.Warning => "Alerte",
        Core.Infrastructure.LogLevel.Error => "Erreur",
        _ => value?.ToString() ?? ""
    };
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class PercentConverter : IValueConverter
{
    /// <summary>
    /// One decimal in fr-FR, so 0.1234 shows as "12,3 %"; an int, null or any non-double shows a
    /// dash.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is double d ? d.ToString("P1", CultureInfo.GetCultureInfo("fr-FR")) : "—";
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class CountToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A non-int value counts as zero. With Invert false, 3 gives Visible and 0 gives
        // Collapsed; with Invert true the result is reversed.
        var any = value is int n && n > 0;
        return (any != Invert) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Visible seulement si le texte est non vide.</summary>
public sealed class NotEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Whitespace-only text counts as empty, and a non-string value collapses as well.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

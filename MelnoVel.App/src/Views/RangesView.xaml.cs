/*
 * Groups the view model's spots by their Group property for display, and turns mouse presses and
 * drags over grid cells into one BeginPaint call followed by Paint calls on RangesViewModel. A
 * private flag marks a stroke in progress; mouse-up, leaving the grid, or entering a cell with the
 * left button released all end it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using MelnoVel.App.ViewModels;

namespace MelnoVel.App.Views;

public partial class RangesView : UserControl
{
    private bool _painting;

    public RangesView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            if (DataContext is RangesViewModel vm)
            {
                var view = CollectionViewSource.GetDefaultView(vm.Spots);
                // Groups are added only when none exist, so a later DataContext change sharing the
                // same default view adds no duplicate grouping.
                if (view.GroupDescriptions.Count == 0)
                    view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(RangeSpotChoice.Group)));
            }
        };
    }

    private RangesViewModel? Vm => DataContext as RangesViewModel;

    // Paint action on mouse-down, then paint on enter for as long as the
    // left button is held — a drag sweeps the action across cells.
    private void OnCellDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RangeCell cell } && Vm is { } vm)
        {
            _painting = true;
            vm.BeginPaint(cell);
            e.Handled = true;
        }
    }

    private void OnCellEnter(object sender, MouseEventArgs e)
    {
        // Entering a cell with the button already released ends the stroke instead of painting.
        if (_painting && e.LeftButton == MouseButtonState.Pressed)
        {
            if (sender is FrameworkElement { DataContext: RangeCell cell })
                Vm?.Paint(cell);
        }
        else
        {
            _painting = false;
        }
    }

    private void OnGridMouseUp(object sender, MouseButtonEventArgs e) => _painting = false;
    private void OnGridMouseLeave(object sender, MouseEventArgs e) => _painting = false;
}

/*
 * Code-behind for the dashboard control; it only loads its markup.
 */
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind that only loads this control's markup; it holds no logic.
 */
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class PlanView : UserControl
{
    public PlanView()
    {
        InitializeComponent();
    }
}

/*
 * Code-behind that only loads this control's markup; it holds no logic.
 */
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class MentalView : UserControl
{
    public MentalView()
    {
        InitializeComponent();
    }
}

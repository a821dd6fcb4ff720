/*
 * Code-behind for a user control whose constructor only loads its markup.
 */
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class LabView : UserControl
{
    public LabView()
    {
        InitializeComponent();
    }
}

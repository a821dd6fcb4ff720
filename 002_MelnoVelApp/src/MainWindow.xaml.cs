using System.Windows;
using MelnoVel.App.ViewModels;

namespace MelnoVel.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
    }
}

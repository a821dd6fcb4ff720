using System.Windows;
using MelnoVel.App.ViewModels;

namespace MelnoVel.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        // Retour du navigateur après un paiement : le compte se recharge (une heure au plus après).
        Activated += async (_, _) => await App.Services.Account!.RefreshAfterCheckoutAsync();
    }
}

using MelnoVel.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class AuthView : UserControl
{
    public AuthView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when the DataContext is not an AuthViewModel; keystrokes are then dropped.
    /// </summary>
    private AuthViewModel? Vm => DataContext as AuthViewModel;

    // Les mots de passe ne passent jamais par un Binding (non supporté nativement) :
    // on les recopie dans le ViewModel à la frappe, rien n'est jamais stocké ailleurs.
    private void PwdChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.Password = Pwd.Password;
    }

    private void Pwd2Changed(object sender, RoutedEventArgs e)
    {
        // Copied separately so the view model can compare both entries.
        if (Vm is not null) Vm.Password2 = Pwd2.Password;
    }
}

/*
 * Copies the text of three password boxes into the matching AccountViewModel properties each time
 * one of them changes.
 */
using MelnoVel.App.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MelnoVel.App.Views;

public partial class AccountView : UserControl
{
    public AccountView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is not an AccountViewModel, and then every handler skips the copy.
    /// </summary>
    private AccountViewModel? Vm => DataContext as AccountViewModel;

    private void CurrentChanged(object sender, RoutedEventArgs e)
    {
        // The sender must be a PasswordBox, or this cast throws.
        if (Vm is not null) Vm.CurrentPassword = ((PasswordBox)sender).Password;
    }

    private void NewChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.NewPassword = ((PasswordBox)sender).Password;
    }

    private void DeleteChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is not null) Vm.DeletePassword = ((PasswordBox)sender).Password;
    }
}

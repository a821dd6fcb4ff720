/*
 * Drives a sign-in screen with three mutually exclusive forms: login, registration and
 * password-reset request. Setting any mode flag to true clears the other two through the generated
 * change hooks, clears messages and sets the button label. SubmitAsync first validates input
 * locally, then calls the account service for the active mode, showing AccountException messages
 * in Error.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;

namespace MelnoVel.App.ViewModels;

public sealed partial class AuthViewModel : ObservableObject
{
    static AppServices S => App.Services;

    // ── Modes (un formulaire à la fois) ────────────────────────
    [ObservableProperty] private bool _loginMode = true;
    [ObservableProperty] private bool _registerMode;
    [ObservableProperty] private bool _forgotMode;

    // ── Saisie ─────────────────────────────────────────────────
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _displayName = "";
    [ObservableProperty] private string _referralCode = "";
    /// <summary>
    /// Unlike the fields above, these are plain properties and raise no change notification.
    /// </summary>
    public string Password { get; set; } = "";
    public string Password2 { get; set; } = "";

    // ── Consentements (rappelés en clair à l'inscription) ──────
    [ObservableProperty] private bool _acceptTerms;
    [ObservableProperty] private bool _isAdult;

    // ── État de l'action ───────────────────────────────────────
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string? _info;
    [ObservableProperty] private string _submitLabel = "Se connecter";

    public string PasswordHint => $"Au moins {AccountRules.MinPasswordLength} caractères, avec des lettres et au moins un chiffre ou un symbole.";

    /// <summary>
    /// A false value does nothing, so a mode is left only by setting another to true; the cascaded
    /// false change on the other flags therefore stops without recursion.
    /// </summary>
    partial void OnLoginModeChanged(bool value) { if (value) { RegisterMode = false; ForgotMode = false; Reset("Se connecter"); } }
    partial void OnRegisterModeChanged(bool value) { if (value) { LoginMode = false; ForgotMode = false; Reset("Créer mon compte"); } }
    partial void OnForgotModeChanged(bool value) { if (value) { LoginMode = false; RegisterMode = false; Reset("Recevoir le lien"); } }

    void Reset(string label)
    {
        Error = null;
        Info = null;
        SubmitLabel = label;
    }

    [RelayCommand] private void ShowForgot() => ForgotMode = true;
    [RelayCommand] private void ShowLogin() => LoginMode = true;
    [RelayCommand] private void ShowRegister() => RegisterMode = true;

    [RelayCommand]
    private async Task SubmitAsync()
    {
        Error = null;
        Info = null;

        // The email check comes first and applies to every mode, the reset form included.
        if (!AccountRules.IsEmail(Email))
        {
            Error = "Saisissez une adresse e-mail valide.";
            return;
        }

        if (RegisterMode)
        {
            // CheckPassword yields null for an acceptable password, otherwise the message to show,
            // which the property pattern captures as reason.
            if (AccountRules.CheckPassword(Password) is { } reason)
            {
                Error = reason;
                return;
            }

            if (Password != Password2)
            {
                Error = "Les deux mots de passe sont différents.";
                return;
            }

            if (!IsAdult)
            {
                Error = "MelnoVel AI est réservé aux personnes de 18 ans ou plus.";
                return;
            }

            if (!AcceptTerms)
            {
                Error = "Acceptez les conditions d'utilisation pour créer votre compte.";
                return;
            }
        }
        else if (LoginMode && Password.Length == 0)
        {
            Error = "Saisissez votre mot de passe.";
            return;
        }

        // Busy is cleared in finally, so it returns to false whether the call succeeds, fails with
        // an AccountException, or throws any other exception, which is not caught here and
        // propagates.
        Busy = true;
        try
        {
            // Modes are tested in this order, so the final branch runs only when neither login nor
            // registration is selected.
            if (LoginMode)
            {
                await S.Account.LoginAsync(Email, Password);
            }
            else if (RegisterMode)
            {
                await S.Account.RegisterAsync(Email, Password, DisplayName, ReferralCode);
            }
            else
            {
                // Réponse identique, envoyée ou non : on n'indique pas qu'un compte existe.
                await S.Account.ForgotPasswordAsync(Email);
                Info = "Si un compte existe avec cette adresse, un e-mail vient de vous être envoyé avec un lien pour choisir un nouveau mot de passe.";
            }
        }
        catch (AccountException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }
}

/*
 * Backs the account page by copying the state of S.Account into observable properties, building
 * the subscription cards and a fixed comparison table from Account.Tiers, and loading referral
 * figures. User actions such as avatar changes, checkout, portal, password change, deletion and
 * logout become calls on the same session. Each of those actions runs through Run, which clears
 * the previous feedback, sets Busy, shows an AccountException as Error and then calls Refresh, so
 * the page matches the session after success or failure. Refresh also runs when the page is shown
 * and whenever the session raises Changed.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using MelnoVel.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// L'espace du joueur connecté : son compte, son parrainage et l'abonnement — formules, paiement, gestion.
/// Tout passe par <see cref="AccountSession"/>.
/// </summary>
public sealed partial class AccountViewModel : PageViewModel
{
    public override string Title => "Compte";

    /// <summary>
    /// Exposes the same session object that every command below calls.
    /// </summary>
    public AccountSession Session => S.Account;

    /// <summary>Carte d'abonnement, une par formule.</summary>
    public ObservableCollection<TierCard> TierCards { get; } = [];

    /// <summary>Tableau récapitulatif des formules : une ligne par avantage, une colonne par formule.</summary>
    public IReadOnlyList<ComparisonLine> Comparison { get; } = BuildComparison();

    /// <summary>Tableau récapitulatif des formules.</summary>
    private static IReadOnlyList<ComparisonLine> BuildComparison()
    {
        // A null limit means no cap. For example, 5 with "/ jour" gives "5 / jour", and null gives
        // "Illimités".
        static string Cap(int? n, string unite) => n is { } v ? $"{v} {unite}" : "Illimités";
        static string Y(bool b) => b ? "Inclus" : "—";

        // Limits are read once, when the view model is built, so the table does not follow later
        // changes to the tiers.
        var free = Account.Tiers.Limits(Account.Tier.Free);
        var starter = Account.Tiers.Limits(Account.Tier.Starter);
        var pro = Account.Tiers.Limits(Account.Tier.Pro);
        var elite = Account.Tiers.Limits(Account.Tier.Elite);

        // Each row holds a label, then the Free, Starter, Pro and Elite columns in that order.
        // Only the first six rows come from the tier limits; the rest are fixed text.
        return
        [
            new("Exercices corrigés", Cap(free.ExercisesPerDay, "/ jour"), Cap(starter.ExercisesPerDay, "/ jour"), Cap(pro.ExercisesPerDay, "/ jour"), Cap(elite.ExercisesPerDay, "/ jour")),
            new("Tournois d'entraînement", Cap(free.TournamentsPerDay, "/ jour"), Cap(starter.TournamentsPerDay, "/ jour"), Cap(pro.TournamentsPerDay, "/ jour"), Cap(elite.TournamentsPerDay, "/ jour")),
            new("Coach IA (questions / mois)", $"{free.CoachPerMonth}", $"{starter.CoachPerMonth}", $"{pro.CoachPerMonth}", $"{elite.CoachPerMonth}"),
            new("Voix de la coach", Y(free.Voice), Y(starter.Voice), Y(pro.Voice), Y(elite.Voice)),
            new("Tournoi du soir", Y(free.LiveTournament), Y(starter.LiveTournament), Y(pro.LiveTournament), Y(elite.LiveTournament)),
            new("Adversaires experts", Y(free.ExpertBots), Y(starter.ExpertBots), Y(pro.ExpertBots), Y(elite.ExpertBots)),
            new("Programmes", "Programme du jour", "+ 5 thématiques", "+ plan sur 4 semaines", "+ mode intensif"),
            new("Recommandations personnalisées", "—", "—", "Incluses", "Incluses"),
            new("Historique", $"{free.HistoryDays} jours", "Complet", "Complet", "Complet"),
            new("Thèmes de table", "2", "Tous", "Tous", "Tous"),
            new("Analyse de vos mains réelles", "Aperçu", "Aperçu", "Aperçu", "Complète"),
            new("Nouveautés en avant-première", "—", "—", "—", "Inclus"),
        ];
    }

    public AccountViewModel()
    {
        // Changed is marshalled with BeginInvoke, so Refresh is queued on the UI dispatcher rather
        // than run inline. If Application.Current is null, nothing happens.
        if (App.Services is not null) S.Account.Changed += () => Application.Current?.Dispatcher.BeginInvoke(new Action(Refresh));
    }

    /// <summary>
    /// The three password fields raise no change notification; the commands read them only at the
    /// moment they run.
    /// </summary>
    public string CurrentPassword { get; set; } = "";
    public string NewPassword { get; set; } = "";
    public string DeletePassword { get; set; } = "";

    /// <summary>
    /// Refresh runs synchronously, then both loads start without being awaited, so the page appears
    /// before the referral data arrives.
    /// </summary>
    public override void OnShown()
    {
        Refresh();
        _ = LoadPlansAsync();
        _ = LoadReferralAsync();
    }

    /// <summary>Parrainage du compte : état téléchargé depuis le service.</summary>
    private Account.ReferralInfo? _referral;

    [ObservableProperty] private bool _referralVisible;
    [ObservableProperty] private string _referralCode = "";
    [ObservableProperty] private string _referralLink = "";
    [ObservableProperty] private string _referralStats = "";
    [ObservableProperty] private string? _referralCopied;

    /// <summary>Télécharge le code de parrainage et les chiffres du compte.</summary>
    private async Task LoadReferralAsync()
    {
        // The referral block is only for a signed-in, online session; in every other case it is
        // hidden without a network call.
        if (S.Account.State != SessionState.SignedIn || !S.Account.Online)
        {
            ReferralVisible = false;
            return;
        }
        try
        {
            var info = await S.Account.ReferralAsync();
            _referral = info;
            ReferralCode = info.Code;
            ReferralLink = info.Link;
            // For example, RemainingThisYear 3 adds " · encore 3 possible(s) cette année". A value
            // of 12 or more adds no suffix.
            var encore = info.RemainingThisYear < 12 ? $" · encore {info.RemainingThisYear} possible(s) cette année" : "";
            // With zero invited, only the empty message is shown, whatever the other counters say.
            ReferralStats = info.Invited == 0
                ? "Aucun filleul pour l'instant."
                : $"{info.Invited} filleul(s) inscrit(s) · {info.Confirmed} confirmé(s) · {info.Subscribed} abonné(s) · {info.Rewards} mois offert(s) gagné(s){encore}";
            // A failed load hides the block, but the _referral field and the texts from any
            // earlier successful load are left as they were.
            ReferralVisible = true;
        }
        catch (Account.AccountException) { ReferralVisible = false; }
    }

    /// <summary>
    /// Every exception from the clipboard is turned into a hint to copy by hand. ReferralCopied
    /// carries the feedback for both outcomes.
    /// </summary>
    private void Copy(string text, string what)
    {
        try
        {
            Clipboard.SetText(text);
            ReferralCopied = $"{what} copié dans le presse-papiers.";
        }
        catch (Exception) { ReferralCopied = "Copie impossible : sélectionnez le texte à la main."; }
    }

    /// <summary>Copie le code de parrainage.</summary>
    [RelayCommand]
    private void CopyReferralCode() => Copy(ReferralCode, "Code");

    /// <summary>Copie le lien de parrainage.</summary>
    [RelayCommand]
    private void CopyReferralLink() => Copy(ReferralLink, "Lien");

    /// <summary>Copie un message tout prêt à envoyer à un ami.</summary>
    [RelayCommand]
    private void CopyReferralMessage()
    {
        // Until a referral has been loaded, this command does nothing.
        if (_referral is null) return;
        Copy($"J'apprends le poker avec MelnoVel AI : exercices corrigés, coach IA et tournois d'entraînement. " +
             $"Avec mon code {_referral.Code}, tu as {_referral.RewardDays} jours de formule Pro offerts : {_referral.Link}",
             "Message");
    }

    /// <summary>
    /// Recomputes every account property from the session and rebuilds the tier cards. It is called
    /// by Run after each command, by the Changed handler and by OnShown.
    /// </summary>
    public void Refresh()
    {
        var s = S.Account;
        SignedIn = s.State == SessionState.SignedIn;
        // Offline is only true when signed in, so a signed-out session never shows the offline
        // state.
        Offline = SignedIn && !s.Online;

        var account = s.Account;
        Name = s.DisplayName;
        // The email falls back from the account to the cached licence and then to an empty string.
        Email = account?.Email ?? s.Licence?.Email ?? "";
        // Sans compte (licence en cache) : rien à confirmer.
        Verified = account?.EmailVerified ?? true;
        Premium = s.IsPremium;
        // Un compte offert (Gift) n'est pas un abonnement payé.
        Paid = account is not null && Account.Plans.IsPaid(account.Plan) && !account.Gift;
        // L'état se lit à la première affirmation vraie, dans cet ordre :
        //   1. email non confirmé   → l'utilisateur doit d'abord confirmer son email
        //   2. essai en cours       → date de fin de l'essai
        //   3. résiliation en cours → on annonce la date de fin
        //   4. offert               → formule offerte jusqu'à sa date de fin
        //   5. abonné normal        → abonnement actif
        //   6. licence en cache     → hors-ligne, les droits valent jusqu'à la date de la licence
        StatusText = account switch
        {
            { EmailVerified: false } => "Confirmez votre adresse e-mail (lien reçu à l'inscription) pour pouvoir vous abonner.",
            { Status: "trialing" } a => "Essai gratuit jusqu'au " + Day(a.PremiumUntil) + ". Choisissez une formule pour continuer ensuite.",
            { CancelAtPeriodEnd: true } a => "Abonnement résilié : votre formule reste active jusqu'au " + Day(a.PremiumUntil) + ".",
            { Gift: true } a => $"Formule {Account.Tiers.Name(s.Tier)} offerte jusqu'au {Day(a.PremiumUntil)}. Choisissez une formule pour continuer ensuite.",
            { IsPremium: true } a => "Abonnement actif jusqu'au " + Day(a.PremiumUntil) + ". Vous pouvez changer de formule à tout moment ci-dessous.",
            null when s.Licence is not null => "Hors ligne : droits vérifiés jusqu'au " + s.Licence.ExpiresAt.ToLocalTime().ToString("d MMMM", Fr) + ". Reconnectez-vous d'ici là.",
            null => "",
            _ => "Formule Free. Choisissez Starter, Pro ou Elite pour aller plus loin.",
        };
        // account is non-null whenever Paid is true, because Paid checks it. A premium account
        // that is not paid shows the tier name with "(offerte ou d'essai)".
        PlanName = Paid ? "Formule " + Account.Plans.Name(account!.Plan)
            : Premium ? "Formule " + Account.Tiers.Name(s.Tier) + " (offerte ou d'essai)"
            : "Formule Free";
        // Passing the session tier marks the matching card as the current one.
        BuildTierCards(s.Tier);
    }

    /// <summary>
    /// Shows the date in local time with the French culture, for example "3 mars 2025". A null date
    /// gives "—".
    /// </summary>
    private static string Day(DateTimeOffset? d) => d?.ToLocalTime().ToString("d MMMM yyyy", Fr) ?? "—";

    private Task LoadPlansAsync() => Task.CompletedTask;

    /// <summary>Les quatre formules, celle du compte mise en avant.</summary>
    private void BuildTierCards(Account.Tier current)
    {
        // The cards are cleared and re-added on every Refresh, so the current-card flag follows
        // tier changes. Bound views see one Clear, then one Add per tier.
        TierCards.Clear();
        foreach (var t in Account.Tiers.All)
        {
            var free = t.Tier == Account.Tier.Free;
            // The Free card gets fixed price texts. The last two arguments are the plan
            // identifiers from Account.Plans.Of for the tier, with false then true.
            TierCards.Add(new TierCard(
                t.Name, t.Tagline,
                free ? "0 €" : $"{Account.Tiers.Price(t.Monthly)} / mois",
                free ? "Gratuit pour toujours" : $"ou {Account.Tiers.Price(t.Yearly)} / an (2 mois offerts)",
                t.Highlights, t.Recommended, t.Tier == current, free,
                Account.Plans.Of(t.Tier, false), Account.Plans.Of(t.Tier, true)));
        }
    }

    /// <summary>
    /// When done is null, Message stays null on success. Only AccountException is caught; any other
    /// exception still passes through finally, so Busy is reset and Refresh runs before it
    /// propagates.
    /// </summary>
    private async Task Run(Func<Task> action, string? done = null)
    {
        Error = null; Message = null; Busy = true;
        try { await action(); Message = done; }
        catch (Account.AccountException ex) { Error = ex.Message; }
        finally { Busy = false; Refresh(); }
    }

    // ---- photo de profil --------------------------------------------------

    /// <summary>Choisit une image, la prépare et l'envoie au compte.</summary>
    [RelayCommand]
    private Task ChangeAvatarAsync()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choisir une photo de profil",
            Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.webp;*.heic;*.tif;*.tiff|Tous les fichiers|*.*",
        };
        // A cancelled dialog ends the command without touching Busy, Message or Error.
        if (dlg.ShowDialog() != true) return Task.CompletedTask;

        return Run(async () =>
        {
            byte[] jpeg;
            // Preparation runs on the thread pool so the UI stays responsive. Any failure other
            // than AccountException is logged and rethrown as an AccountException, so Run can show
            // a readable message. An AccountException from Prepare passes through unchanged.
            try { jpeg = await Task.Run(() => AvatarImages.Prepare(dlg.FileName)); }
            catch (Exception ex) when (ex is not Account.AccountException)
            {
                S.Log.Info("avatar", "Image refusée : " + ex.Message);
                throw new Account.AccountException("invalid_avatar", "Cette image n'a pas pu être ouverte. Choisissez une photo JPEG ou PNG.");
            }
            // The upload happens only after preparation has produced the bytes.
            await S.Account.SetAvatarAsync(jpeg);
        }, done: "Photo de profil mise à jour.");
    }

    /// <summary>Retire la photo de profil.</summary>
    [RelayCommand]
    private Task RemoveAvatarAsync()
    {
        if (MessageBox.Show("Retirer votre photo de profil ?", "Photo de profil",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        return Run(() => S.Account.RemoveAvatarAsync(), done: "Photo de profil retirée.");
    }

    /// <summary>Recharge compte et abonnement depuis le service (utile après un paiement, sans rouvrir l'appli).</summary>
    [RelayCommand]
    private Task RefreshAccountAsync() => Run(() => S.Account.RefreshAccountAsync(), done: "Compte à jour.");

    [RelayCommand]
    private async Task SubscribeAsync(string plan)
    {
        // Paid is read before the dialog. Paid users must confirm a prorated change, while others
        // go straight to checkout. The same flag picks the success message.
        var changing = Paid;
        if (changing && MessageBox.Show($"Passer à la formule {Account.Plans.Name(plan)} ? La différence de prix est calculée au prorata du temps restant.",
                "Changer de formule", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        await Run(() => S.Account.OpenCheckoutAsync(plan),
            changing ? $"Formule modifiée : {Account.Plans.Name(plan)}." :
            "La page de paiement s'est ouverte dans votre navigateur. Une fois le paiement terminé, votre formule s'active toute seule.");
    }

    /// <summary>Ouvre la gestion de l'abonnement dans le navigateur.</summary>
    [RelayCommand]
    private Task ManageAsync() => Run(() => S.Account.OpenPortalAsync(),
        "La gestion de l'abonnement s'est ouverte dans votre navigateur.");

    /// <summary>Renvoie l'e-mail de confirmation.</summary>
    [RelayCommand]
    private Task ResendAsync() => Run(() => S.Account.ResendVerificationAsync(), "E-mail de confirmation renvoyé.");

    [RelayCommand]
    private Task LogoutAsync() => Run(() => S.Account.LogoutAsync());

    [RelayCommand]
    private Task ChangePasswordAsync()
    {
        // Rule check done locally before any network call. On rejection Run is not used, so Busy,
        // Message and Refresh are left untouched and only Error is set.
        var reject = Account.AccountRules.CheckPassword(NewPassword);
        if (reject is not null) { Error = reject; return Task.CompletedTask; }
        return Run(() => S.Account.ChangePasswordAsync(CurrentPassword, NewPassword), "Mot de passe modifié.");
    }

    /// <summary>Supprime le compte sur le service. L'entraînement enregistré en local reste sur ce PC.</summary>
    [RelayCommand]
    private Task DeleteAccountAsync()
    {
        if (MessageBox.Show("Supprimer définitivement votre compte ? Votre abonnement éventuel est arrêté et vos données de compte sont effacées. " +
                "Votre entraînement enregistré sur ce PC reste disponible.",
                "Supprimer le compte", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return Task.CompletedTask;
        // After confirmation, DeletePassword is sent with the request. No success message is
        // given; the outcome shows through Refresh.
        return Run(() => S.Account.DeleteAccountAsync(DeletePassword));
    }

    /// <summary>
    /// Dates are always formatted in French, whatever the system culture.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    // Compte
    [ObservableProperty] private bool _signedIn;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private bool _verified;
    [ObservableProperty] private bool _premium;
    /// <summary>Vrai si la formule est payée, et non offerte.</summary>
    [ObservableProperty] private bool _paid;
    [ObservableProperty] private string _planName = "";
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _offline;
    /// <summary>
    /// True while a command runs inside Run, and reset in its finally block.
    /// </summary>
    [ObservableProperty] private bool _busy;
    /// <summary>
    /// Run clears both Message and Error at the start of every command.
    /// </summary>
    [ObservableProperty] private string? _message;
    [ObservableProperty] private string? _error;
}

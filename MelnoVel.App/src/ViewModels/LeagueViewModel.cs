/*
 * Runs the weekly leaderboard page. Opening or refreshing the page can first push this week's
 * totals through LeagueSync and otherwise fetches the board. It then copies the server's joined
 * state into the saved settings and turns the response into LeagueRow items and summary texts.
 * Photos are fetched afterwards, so rows appear before their avatars. Join and leave commands call
 * the account service, save the joined flag, and then redraw or clear the board.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Account;

namespace MelnoVel.App.ViewModels;

/// <summary>Une ligne du classement, déjà formatée pour l'affichage.</summary>
public sealed partial class LeagueRow : ObservableObject
{
    public LeagueRow(string position, string pseudonym, string points, string detail,
                     bool isMe, bool podium, string? avatarKey)
    {
        Position = position; Pseudonym = pseudonym; Points = points; Detail = detail;
        IsMe = isMe; Podium = podium; AvatarKey = avatarKey;
        // The initial is the first character in upper case, or "?" for an empty pseudonym; the
        // view shows it whenever Avatar is null.
        Initial = pseudonym.Length > 0 ? pseudonym.Substring(0, 1).ToUpperInvariant() : "?";
    }

    public string Position { get; }
    public string Pseudonym { get; }
    public string Points { get; }
    public string Detail { get; }
    public bool IsMe { get; }
    public bool Podium { get; }
    public string? AvatarKey { get; }
    public string Initial { get; }

    /// <summary>Photo du joueur ; <c>null</c> → on affiche son initiale sur la couleur de la ligue.</summary>
    [ObservableProperty] private ImageSource? _avatar;
}

public sealed partial class LeagueViewModel : PageViewModel
{
    static readonly CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");

    public override string Title => "Classement";

    public string PointsRules =>
        "Bonne réponse : 10 points, alternative acceptable : 7, " +
        "petite erreur : 3, erreur importante : 0, multipliés par la difficulté " +
        "(×1 à ×2). Tournoi d'entraînement gagné : +30. " +
        "L'évaluation initiale ne compte pas. Le classement repart à zéro chaque lundi.";

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _joined;
    [ObservableProperty] private bool _loaded;
    [ObservableProperty] private string? _error;

    [ObservableProperty] private string _pseudonym = "";
    [ObservableProperty] private string _leagueTitle = "";
    [ObservableProperty] private string _weekText = "";
    [ObservableProperty] private string _myText = "";
    [ObservableProperty] private string _myPoints = "";

    public ObservableCollection<LeagueRow> Rows { get; } = new();

    /// <summary>
    /// The task is discarded, but LoadAsync catches its own exceptions and reports them through
    /// Error.
    /// </summary>
    public override void OnShown() => _ = LoadAsync(push: true);

    async Task LoadAsync(bool push)
    {
        Loading = true;
        Error = null;
        try
        {
            // PushAsync returns null when the player is not signed in or the push fails, so the
            // plain fetch on the next line covers those cases.
            LeagueResponse? r = push && S.Settings.LeagueJoined ? await LeagueSync.PushAsync(S) : null;
            r ??= await S.Account.LeagueAsync();
            // The server's Joined value overrides the local flag, and settings are written only
            // when the two differ.
            if (r.Joined != S.Settings.LeagueJoined)
            {
                S.Settings.LeagueJoined = r.Joined;
                S.SaveSettings();
            }
            // A joined player who still has no position after a push-enabled load gets one
            // progress post built from the server's WeekStart. This covers a skipped push, when
            // the local flag was false, and a failed push.
            if (r.Joined && push && r.MyPosition is null)
                r = await S.Account.LeagueProgressAsync(LeagueSync.Compute(S, r.WeekStart));
            Show(r);
        }
        catch (AccountException e) { Error = e.Message; }
        catch (Exception e) { Error = "Classement indisponible pour le moment."; S.Log.Error("league", "Chargement", e); }
        finally { Loading = false; Loaded = true; }
    }

    void Show(LeagueResponse r)
    {
        Joined = r.Joined;
        if (r.Pseudonym is not null) Pseudonym = r.Pseudonym;
        LeagueTitle = "Ligue " + LeagueRules.GradeName(r.Grade);

        // For example, 2.5 days left gives "2 j 12 h", and 5.5 hours left gives "5 h 30 min".
        var left = r.WeekEnd - DateTimeOffset.UtcNow;
        string reste = left.TotalDays >= 1
            ? $"{(int)left.TotalDays} j {left.Hours} h"
            : $"{left.Hours} h {left.Minutes} min";
        WeekText = $"Semaine du {r.WeekStart.ToLocalTime():d MMMM} · fin dans " + reste;

        Rows.Clear();
        foreach (var e in r.Entries)
        {
            // N0 uses the current culture, and commas are then turned into spaces, so 1,234
            // becomes "1 234 pts". Positions 1 to 3 are marked as podium.
            Rows.Add(new LeagueRow(
                position: $"{e.Position}",
                pseudonym: e.Pseudonym,
                points: $"{e.Points:N0} pts".Replace(',', ' '),
                detail: $"{e.Exercises} exercice{(e.Exercises > 1 ? "s" : "")}"
                        + (e.TournamentWins > 0 ? $" · {e.TournamentWins} tournoi{(e.TournamentWins > 1 ? "s" : "")} gagné{(e.TournamentWins > 1 ? "s" : "")}" : ""),
                isMe: e.IsMe,
                podium: e.Position <= 3,
                avatarKey: e.AvatarKey));
        }
        // A snapshot of Rows is passed, so a later Clear does not change the list being walked.
        // The task is not awaited.
        _ = LoadAvatarsAsync(Rows.ToList());

        var me = r.Entries.FirstOrDefault(e => e.IsMe);
        // The ordinal is "1er" for first place and "e" for every other place, as in "2e". The
        // participant count takes a plural "s" only above 1.
        MyText = r.MyPosition is int p
            ? $"Vous êtes {(p == 1 ? "1er" : $"{p}e")} sur {r.Participants} joueur{(r.Participants > 1 ? "s" : "")}"
            : "Faites un exercice pour entrer dans le classement de la semaine.";
        MyPoints = me is null ? "" : $"{me.Points:N0} points".Replace(',', ' ');
    }

    /// <summary>Photos des joueurs : la liste s'affiche dès les lignes prêtes,
    /// chaque photo se branche quand elle est obtenue.</summary>
    async Task LoadAvatarsAsync(List<LeagueRow> rows)
    {
        // Photos are requested one after another in row order, and each is assigned as soon as it
        // arrives.
        foreach (var r in rows.Where(r => r.AvatarKey is not null))
            r.Avatar = await S.Account.AvatarAsync(r.AvatarKey!);
    }

    // ---------------------------------------------------------------- Actions

    [RelayCommand]
    async Task JoinAsync()
    {
        if (Loading) return;
        // The trimmed pseudonym is both the value checked and the value sent to the server.
        if (!LeagueRules.ValidPseudonym(Pseudonym.Trim()))
        {
            Error = "Pseudonyme de 3 à 20 caractères : lettres, chiffres, espace, point, tiret ou souligné.";
            return;
        }
        Loading = true;
        Error = null;
        try
        {
            await S.Account.JoinLeagueAsync(Pseudonym.Trim());
            S.Settings.LeagueJoined = true;
            S.SaveSettings();
            // After joining, the week is worked out locally from the current UTC time, and the
            // board shown is the one the progress post returns.
            var (_, weekStart, _) = LeagueRules.WeekOf(DateTimeOffset.UtcNow);
            Show(await S.Account.LeagueProgressAsync(LeagueSync.Compute(S, weekStart)));
        }
        catch (AccountException e) { Error = e.Message; }
        finally { Loading = false; }
    }

    [RelayCommand]
    async Task LeaveAsync()
    {
        // Nothing is sent to the server unless the user answers Yes.
        if (System.Windows.MessageBox.Show(
                "Quitter le classement ? Votre pseudonyme et vos points seront effacés du serveur. " +
                "Vous pourrez revenir quand vous voulez.",
                "Classement", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
            return;
        // The flag and rows are cleared only after LeaveLeagueAsync succeeds. On an
        // AccountException they stay as they were.
        Loading = true;
        try
        {
            await S.Account.LeaveLeagueAsync();
            S.Settings.LeagueJoined = false;
            S.SaveSettings();
            Joined = false;
            Rows.Clear();
        }
        catch (AccountException e) { Error = e.Message; }
        finally { Loading = false; }
    }

    /// <summary>
    /// Refresh pushes progress exactly as opening the page does.
    /// </summary>
    [RelayCommand] Task RefreshAsync() => LoadAsync(push: true);

    [RelayCommand]
    void Train() => NavigateTo?.Invoke(typeof(ExercisesViewModel), null);
}

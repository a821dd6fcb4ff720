/*
 * Walks the main window through a scripted series of screens, renders each one to a PNG in the
 * given folder, and writes a tour.log of what was captured and any errors before shutting the
 * application down. Prepare puts the window off-screen at 1440×900 so that RunAsync can render it
 * without showing it. RunAsync signs in from a two-line credentials file, waits for Premium, and
 * then picks one route from the MELNOVEL_TOUR environment variable. With no recognised value it
 * runs the default route: exercise, trainer, coach, history, dictionary and dashboard. Pages are
 * opened through Nav, and their view models are taken from MainViewModel.Pages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MelnoVel.Core.Mental;
using MelnoVel.Core.Strategy;
using MelnoVel.App.ViewModels;
using MelnoVel.Core.Academy;

namespace MelnoVel.App;

/// <summary>
/// Tour d'horizon des écrans, pour relire les textes et vérifier le rendu visuel.
/// Chaque écran est dessiné dans un bitmap et enregistré en PNG, avec un journal
/// du parcours.
/// </summary>
public static class ScreenshotTour
{
    /// <summary>
    /// Reads App.Services on every access rather than keeping a copy, so it always sees the current
    /// services.
    /// </summary>
    private static AppServices S => App.Services;

    /// <summary>
    /// Place la fenêtre hors écran, à une taille fixe, sans l'activer ni
    /// l'afficher dans la barre des tâches.
    /// </summary>
    public static void Prepare(Window w)
    {
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.ShowActivated = false;
        w.ShowInTaskbar = false;
        w.Width = 1440;
        w.Height = 900;
        // A left edge of -20000 keeps the window beyond any monitor while it still lays out and
        // renders normally.
        w.Left = -20000;
        w.Top = 0;
    }

    /// <summary>
    /// Expects w.DataContext to be a MainViewModel and the credentials file to hold the login on
    /// its first line and the password on its second. The finally block always writes the log and
    /// shuts down the application, whichever route runs and whether or not it fails.
    /// </summary>
    public static async Task RunAsync(Window w, string dir, string credentials)
    {
        Directory.CreateDirectory(dir);
        var log = new List<string>();
        var vm = (MainViewModel)w.DataContext;
        int n = 0;

        // Each capture first waits waitMs, then queues an empty action at ApplicationIdle
        // priority. That second await only completes once pending bindings, layout and rendering
        // work on the dispatcher have run.
        async Task Shot(string name, int waitMs = 1800)
        {
            await Task.Delay(waitMs);
            // File vide après l'await : tout ce qui a été passé au dispatcher
            // a le temps de prendre effet avant le rendu.
            await w.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            w.Left = -20000;
            var content = (FrameworkElement)w.Content!;
            // Renders at 144 DPI, so pixel size is the layout size times 1.5. For example, content
            // 1000 units wide gives a 1500-pixel bitmap.
            var bmp = new RenderTargetBitmap((int)(content.ActualWidth * 144 / 96),
                (int)(content.ActualHeight * 144 / 96), 144, 144, PixelFormats.Pbgra32);
            bmp.Render(content);
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The counter is incremented before formatting, so the first file is "01-name.png" and
            // the log entry carries the same prefix. Past 99 the prefix simply grows to three
            // digits.
            using var f = File.Create(Path.Combine(dir, $"{++n:00}-{name}.png"));
            enc.Save(f);
            log.Add($"{n:00}-{name}");
        }

        try
        {
            // Connexion : le compte de démonstration débloque tout.
            var cred = File.ReadAllLines(credentials);
            // A failed login is only logged; the tour goes on and captures whatever the signed-out
            // app shows.
            try
            {
                if (!S.Account.IsSignedIn)
                    await S.Account.LoginAsync(cred[0], cred[1]);
            }
            catch (Exception loginError)
            {
                log.Add("connexion impossible : " + loginError.Message);
            }
            // Polls up to 40 × 250 ms, about 10 seconds, for Premium, then continues either way
            // and records the outcome in the log.
            for (int i = 0; i < 40 && !S.Account.Gate.Premium; i++) await Task.Delay(250);
            log.Add($"connecté : {S.Account.IsSignedIn}, Premium : {S.Account.Gate.Premium}");

            // Each named route ends with return, so only one route runs; the finally block still
            // saves the log and shuts down.
            if (Environment.GetEnvironmentVariable("MELNOVEL_TOUR") == "ranges")
            {
                var ranges = (RangesViewModel)vm.Pages.First(p => p is RangesViewModel);
                Nav(typeof(RangesViewModel));
                ranges.Mode = 0;   // consultation
                // First throws if no spot has this id; the outer catch then logs the error and the
                // tour stops.
                ranges.SelectedSpot = ranges.Spots.First(s => s.Spot?.Id == "rfi-BTN");
                await Shot("ranges-reference", 1500);
                ranges.SelectedSpot = ranges.Spots.First(s => s.Spot?.Id == "bb-btn-call");
                await Shot("ranges-defense", 1000);
                ranges.Mode = 1;   // construction
                ranges.SelectedSpot = ranges.Spots.First(s => s.Spot?.Id == "rfi-CO");
                // Paints every cell whose preflop percentile is below 0.30 before the construction
                // screenshot.
                foreach (var c in ranges.Cells.Where(c => PreflopRanking.Percentile(c.Class) < 0.30))
                {
                    ranges.BeginPaint(c);
                }
                await Shot("ranges-construction", 800);
                ranges.CheckCommand.Execute(null);
                await Shot("ranges-correction", 1200);
                return;
            }

            if (Environment.GetEnvironmentVariable("MELNOVEL_TOUR") == "opponents")
            {
                var trainerVm = (TrainerViewModel)vm.Pages.First(p => p is TrainerViewModel);
                Nav(typeof(TrainerViewModel));
                trainerVm.NewTournamentCommand.Execute(null);
                // Quelques mains défilent en se couchant à chaque tour.
                for (int i = 0; i < 26 && trainerVm.Running; i++)
                {
                    for (int t = 0; t < 120 && !trainerVm.IsHeroTurn && trainerVm.Running; t++)
                        await Task.Delay(100);
                    if (i == 22) await Shot("adversaires-entraineur", 1200);
                    if (trainerVm.FoldCommand.CanExecute(null)) trainerVm.FoldCommand.Execute(null);
                    await Task.Delay(300);
                }
                var opp = trainerVm.Opponents.FirstOrDefault();
                // Assumes at least five profile choices; the fifth is set as the guess for the
                // first opponent.
                if (opp != null) opp.Guess = trainerVm.ProfileChoices[4];
                // Looks for the ScrollViewer tagged "coach-column"; if none is found, the scroll
                // calls are skipped and the shot shows the top.
                var col = FindScroll(w, "coach-column");
                col?.ScrollToVerticalOffset(900);
                await Shot("adversaires-lectures", 800);
                col?.ScrollToTop();

                // Les deux exercices : leçon, question puis correction.
                var exercises = (ExercisesViewModel)vm.Pages.First(p => p is ExercisesViewModel);
                SkillId[] skills = { SkillId.OpponentRead, SkillId.Exploit };
                for (int i = 0; i < skills.Length; i++)
                {
                    var skill = skills[i];
                    Nav(typeof(ExercisesViewModel),
                        (skill, PokerFormat.Cash));
                    await Task.Delay(800);
                    if (exercises.LessonVisible)
                    {
                        await Shot($"lecon-{skill}", 1800);
                        await exercises.CloseLessonCommand.ExecuteAsync(null);
                    }
                    // Waits up to 60 × 250 ms, 15 seconds, for a situation; the shot is taken even
                    // if none arrives.
                    for (int t = 0; t < 60 && !exercises.HasSituation; t++) await Task.Delay(250);
                    await Shot($"exercice-{skill}", 1200);
                    var situation = S.Generator.FromId(exercises.SituationId);
                    // Answers with the last option, whatever the correct one is, so that the
                    // correction screen gets shown.
                    await exercises.AnswerCommand.ExecuteAsync(situation.Options[^1].Id);
                    await Shot($"correction-{skill}", 1500);
                    exercises.QuitCommand.Execute(null);
                }
                return;
            }

            if (Environment.GetEnvironmentVariable("MELNOVEL_TOUR") == "mental")
            {
                // De quoi rendre le carnet et les séances lisibles.
                var rep = S.Mental;
                // Only fills in what is missing, so repeated runs do not stack extra check-ins,
                // tilt answers or sessions.
                if (rep.TodayCheckIn() == null)
                    rep.SaveCheckIn(new CheckIn(Mood: 4, Energy: 2, Sleep: 3, Calm: 3, Note: "Courte nuit"));
                if (rep.LatestTiltAnswers() is null)
                    rep.SaveTiltAnswers(new TiltAnswers(new[] { 3, 1, 2, 1, 0, 2, 1, 1, 2, 1, 3, 1, 0, 2, 1, 0 }));
                if (rep.Sessions(100).Count == 0)
                {
                    long id = rep.StartSession(new MentalSession
                    {
                        Kind = SessionKind.Online, Goal = "Défendre ma grosse blinde",
                        MaxMinutes = 90, MaxLoss = "2 buy-ins", Intention = "Passer mes mains limites hors de position"
                    });
                    // Relies on the session just started being the open one, and closes it with a
                    // copy that adds the feeling, tilt and lesson.
                    rep.CloseSession(id, rep.OpenSession()!.Value.Session with
                    {
                        Feeling = 4, Tilt = 1, Lesson = "Respirer après un bad beat"
                    });
                }

                var mental = (MentalViewModel)vm.Pages.First(p => p is MentalViewModel);
                Nav(typeof(MentalViewModel));
                await Shot("mental-haut", 1500);
                // With no tag, FindScroll returns the scrollable viewer with the largest content
                // height.
                var col = FindScroll(w);
                // Scrolls to 700, 1400 and 2100 and takes a shot at each step; nothing happens if
                // no viewer was found.
                for (int i = 1; i <= 3 && col != null; i++)
                {
                    col.ScrollToVerticalOffset(i * 700);
                    await Shot($"mental-defile-{i}", 900);
                }
                col?.ScrollToTop();
                // The breathing view is toggled on for the shot and toggled off again right after.
                mental.ToggleBreathCommand.Execute(null);
                await Shot("mental-respiration", 2500);
                mental.ToggleBreathCommand.Execute(null);
                mental.StartTiltTestCommand.Execute(null);
                await Shot("mental-test-tilt", 1200);
                mental.CancelTiltTestCommand.Execute(null);
                Nav(typeof(DashboardViewModel));
                await Shot("mental-tableau-de-bord", 1500);
                return;
            }

            if (Environment.GetEnvironmentVariable("MELNOVEL_TOUR") == "live")
            {
                var live = vm.Live;
                Nav(typeof(LiveViewModel));
                // Waits up to 10 seconds for the live page to load; registration is only done when
                // the form is shown and the user is not yet registered.
                for (int i = 0; i < 40 && !live.Loaded; i++) await Task.Delay(250);
                if (live.ShowRegistration && !live.Registered)
                {
                    await Shot("live-inscription", 1500);
                    live.Pseudonym = "AceHunter";
                    await live.RegisterCommand.ExecuteAsync(null);
                }
                await Shot("live-inscrit", 1500);
                // On attend la table, puis son tour, et on envoie une réaction.
                for (int i = 0; i < 1200 && !live.ShowTable; i++) await Task.Delay(250);
                await Shot("live-table", 2500);
                for (int i = 0; i < 400 && !live.MyTurn; i++) await Task.Delay(250);
                await Shot("live-mon-tour", 800);
                await live.ReactCommand.ExecuteAsync("👏");
                await Shot("live-reaction", 1200);
                Nav(typeof(DashboardViewModel));
                await Shot("live-bandeau", 1500);
                return;
            }

            // Un exercice avec leçon (préflop), la question, puis la correction.
            var exercisesVm = (ExercisesViewModel)vm.Pages.First(p => p is ExercisesViewModel);
            Nav(typeof(ExercisesViewModel), (SkillId.PreflopOpen, PokerFormat.Cash));
            await Task.Delay(800);
            if (exercisesVm.LessonVisible)
            {
                await Shot("lecon", 1800);
                await exercisesVm.CloseLessonCommand.ExecuteAsync(null);
            }
            for (int i = 0; i < 60 && !exercisesVm.HasSituation; i++) await Task.Delay(250);
            await Shot("exercice-question", 1200);
            var sit = S.Generator.FromId(exercisesVm.SituationId);
            // Answers with the strategy's recommended option so the correction shows an expected
            // answer.
            string reco = S.Strategy.Evaluate(sit).RecommendedOption;
            await exercisesVm.AnswerCommand.ExecuteAsync(reco);
            await Shot("exercice-correction", 1500);
            exercisesVm.QuitCommand.Execute(null);

            // L'entraîneur : l'accueil, puis deux mains jouées en suivant.
            var trainer = (TrainerViewModel)vm.Pages.First(p => p is TrainerViewModel);
            Nav(typeof(TrainerViewModel));
            await Shot("entraineur-accueil", 1200);
            trainer.NewTournamentCommand.Execute(null);
            for (int i = 0; i < 2; i++)
            {
                // Waits up to 30 seconds for the hero's turn, checks or calls when allowed, then
                // leaves 2.5 seconds for the hand to move on.
                for (int t = 0; t < 120 && !trainer.IsHeroTurn; t++) await Task.Delay(250);
                await Shot($"entraineur-main-{i + 1}", 1500);
                if (trainer.CheckCallCommand.CanExecute(null))
                    trainer.CheckCallCommand.Execute(null);
                await Task.Delay(2500);
            }

            Nav(typeof(CoachViewModel));
            await Shot("coach", 2500);

            // L'historique, avec le débrief d'un tournoi s'il y en a un.
            var history = (HistoryViewModel)vm.Pages.First(p => p is HistoryViewModel);
            Nav(typeof(HistoryViewModel));
            await Task.Delay(1500);
            // Selects the first tournament line, if any, so the debrief is shown; otherwise the
            // history is captured with nothing selected.
            var line = history.Lines.FirstOrDefault(l => l.IsTournament);
            if (line != null) history.Selected = line;
            await Shot("historique-debrief", 2500);

            Nav(typeof(DictionaryViewModel));
            await Shot("dictionnaire", 2000);
            Nav(typeof(DashboardViewModel));
            await Shot("tableau-de-bord", 3000);
        }
        catch (Exception ex)
        {
            // Logs the whole exception text, stack trace included.
            log.Add("ERREUR : " + ex);
        }
        finally
        {
            File.WriteAllLines(Path.Combine(dir, "tour.log"), log);
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// Depth-first search of the visual tree, starting from root. With a tag, every viewer whose
    /// Tag equals it replaces the previous match, so the last one in walk order is returned. With
    /// no tag, only viewers with a positive ScrollableHeight count, and a strictly larger
    /// ExtentHeight is needed to replace the current pick, so the earlier one wins ties. Returns
    /// null when nothing matches.
    /// </summary>
    private static ScrollViewer? FindScroll(DependencyObject root, string? tag = null)
    {
        ScrollViewer? best = null;
        void Walk(DependencyObject d)
        {
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(d); i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(d, i);
                if (child is ScrollViewer sv)
                {
                    // Avec une étiquette, on prend le défilable qui la porte ;
                    // sans, le plus grand défilable.
                    if (tag != null ? Equals(sv.Tag, tag) : sv.ScrollableHeight > 0
                        && (best == null || sv.ExtentHeight > best.ExtentHeight))
                        best = sv;
                }
                // Keeps descending into a viewer's own children, so nested scroll viewers are also
                // considered.
                Walk(child);
            }
        }
        Walk(root);
        return best;
    }

    /// <summary>Navigue vers une page, avec un paramètre facultatif.</summary>
    internal static void Nav(Type page, object? arg = null) =>
        PageViewModel.NavigateTo?.Invoke(page, arg);
}

using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelnoVel.Core.Academy;
using MelnoVel.Core.Models;
using MelnoVel.Core.Strategy;
using Skills = MelnoVel.Core.Academy.Skills;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Chat pédagogique avec le coach IA. Réutilisable (panneau d'un exercice, onglet autonome) : il reçoit un contexte,
/// des faits et des suggestions de questions. Les questions écrites sont limitées à 1000 caractères.
/// </summary>
public sealed partial class CoachChatViewModel : ObservableObject
{
    private string? _context;
    /// <summary>
    /// Starts as an empty list, never null, so a request made before SetContext still carries a
    /// list of facts.
    /// </summary>
    private IReadOnlyList<string> _facts = Array.Empty<string>();

    public ObservableCollection<ChatLine> Lines { get; } = new();
    public ObservableCollection<string> Suggestions { get; } = new();
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _input = "";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private bool _busy;
    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private string _remainingText = "";
    [ObservableProperty]
    private bool _hasLines;
    [ObservableProperty]
    private bool _speaking;
    [ObservableProperty]
    private bool _speakAnswers;
    /// <summary>Identifiant de la voix choisie (voix naturelle ou voix Windows).</summary>
    [ObservableProperty]
    private string? _voice;
    /// <summary>Le mode mains-libres est en marche : le coach écoute en boucle jusqu'à l'arrêt.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InterruptCommand))]
    private bool _conversationActive;
    /// <summary>État de l'orbe : "idle", "listening", "thinking" ou "speaking".</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BadgeText))]
    private string _voiceState = "idle";
    /// <summary>Phrase affichée sous l'orbe, par exemple « Je vous écoute… ».</summary>
    [ObservableProperty]
    private string _voiceStateText = "";
    /// <summary>Ce que le joueur vient de dire, affiché à l'écran.</summary>
    [ObservableProperty]
    private string _userCaption = "";
    /// <summary>Phrase que le coach prononce en ce moment.</summary>
    [ObservableProperty]
    private string _coachCaption = "";
    /// <summary>Affiche l'historique de la conversation ; réglage mémorisé.</summary>
    [ObservableProperty]
    private bool _showTranscript;
    /// <summary>Niveau du micro pour la jauge, entre 0 et 1.</summary>
    [ObservableProperty]
    private double _micLevel;
    /// <summary>Niveau d'animation de l'avatar, entre 0 et 1.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HaloScale)), NotifyPropertyChangedFor(nameof(HaloOpacity)),
     NotifyPropertyChangedFor(nameof(FaceScale)), NotifyPropertyChangedFor(nameof(HaloFrameScale))]
    private double _avatarLevel;

    private static readonly System.Globalization.CultureInfo Fr = CultureInfo.GetCultureInfo("fr-FR");
    private static AppServices S => App.Services!;
    /// <summary>Jeton d'annulation du pas de parole en cours, null au repos.</summary>
    private CancellationTokenSource? _turn;
    [ObservableProperty]
    private string? _voiceNotice;

    /// <summary>Voix proposées : les voix naturelles en tête, puis les voix françaises de Windows.</summary>
    public IReadOnlyList<VoiceChoice> Voices { get; } = SafeVoices();

    public CoachChatViewModel()
    {
        if (App.Services is null) return;   // vue de conception : aucun service
        // The event is handed to the UI dispatcher. With no current Application, nothing is
        // refreshed.
        S.Account.Changed += () => Application.Current?.Dispatcher.BeginInvoke(() => OnPropertyChanged(nameof(Locked)));
        _speakAnswers = S.Settings.CoachSpeak;
        // The transcript toggle is read from and saved to the CoachHandsFree setting.
        _showTranscript = S.Settings.CoachHandsFree;
        // A saved voice that is no longer in the list falls back to the first choice, or to null
        // when the list is empty.
        _voice = Voices.Any(v => v.Id == S.Settings.CoachNaturalVoice) ? S.Settings.CoachNaturalVoice : Voices.FirstOrDefault()?.Id;
        S.Voice.FellBack += message => Application.Current?.Dispatcher.BeginInvoke(() =>
            Error = "Voix naturelle indisponible pour le moment (" + message + ") : le coach utilise la voix de Windows.");
        S.Voice.NaturalVoicePreparing += busy => Application.Current?.Dispatcher.BeginInvoke(() =>
            VoiceNotice = busy ? "Installation de la voix naturelle (une seule fois, ~80 Mo)… la voix de Windows parle en attendant." : null);
        S.Voice.PrepareNaturalVoice(_voice);
    }

    /// <summary>Contexte d'apprentissage de l'étudiant, envoyé au serveur pour des conseils personnalisés.</summary>
    private static string? StudentProfile()
    {
        try { return S.Progress.CoachProfile(); }
        catch (Exception) { return null; }
    }

    /// <summary>Mode de conversation transmis au serveur.</summary>
    public string? Mode { get; init; }
    /// <summary>Coach verrouillé : la fonctionnalité Coach IA n'est pas incluse dans le compte.</summary>
    public bool Locked => App.Services is not null && !S.Account.Gate.Has(MelnoVel.Account.Feature.CoachIa);

    /// <summary>Niveau conversationnel du joueur (voir <see cref="ProgressService.ExplanationLevel"/>).</summary>
    private static string LevelCode() => S.Progress.ExplanationLevel() switch
    {
        PlayerLevel.Beginner or PlayerLevel.ConfirmedBeginner => "beginner",
        PlayerLevel.Advanced or PlayerLevel.Expert => "advanced",
        _ => "intermediate",
    };

    /// <summary>Cadrage du chat sur un exercice : énoncé, cartes, options, verdict, chiffres et limites. Le coach part
    /// de ces chiffres ; il prend le relais du moteur, il ne le contredit pas.</summary>
    public static (string Context, List<string> Facts) ForExercise(Situation s, Evaluation e, string explanation)
    {
        var ctx = new System.Text.StringBuilder();
        ctx.AppendLine($"Exercice « {Skills.Get(s.Skill).Name} » · {Skills.FormatName(s.Format)} · difficulté {s.Difficulty}/5 · {s.Players} joueurs.");
        // An empty hero position skips the whole position line, including the opponent's.
        if (s.HeroPosition != "") ctx.AppendLine($"Position du joueur : {s.HeroPosition}" +
            (s.VillainPosition is not null ? $" ; adversaire : {s.VillainPosition}" : "") + ".");
        if (s.HeroCards.Count > 0) ctx.AppendLine($"Cartes du joueur : {Card.Format(s.HeroCards)}.");
        if (s.VillainCards.Count > 0) ctx.AppendLine($"Cartes de l'adversaire : {Card.Format(s.VillainCards)}.");
        if (s.Board.Count > 0) ctx.AppendLine($"Board : {Card.Format(s.Board)}.");
        if (s.VillainRangeLabel is not null) ctx.AppendLine($"Range supposée de l'adversaire : {s.VillainRangeLabel}.");
        // The amount to call is appended only when positive. With "0.#", 20 shows as "20" and 7.5
        // as "7,5".
        if (s.PotBb > 0) ctx.AppendLine($"Pot : {s.PotBb.ToString("0.#", Fr)} BB" + (s.ToCallBb > 0 ? $" ; à payer : {s.ToCallBb.ToString("0.#", Fr)} BB" : "") + ".");
        if (s.StackBb > 0) ctx.AppendLine($"Tapis effectif : {s.StackBb.ToString("0.#", Fr)} BB" + (s.AnteBb > 0 ? $" ; ante {s.AnteBb.ToString("0.###", Fr)} BB" : "") + ".");
        if (s.History.Count > 0) ctx.AppendLine("Déroulé : " + string.Join(" ; ", s.History));
        ctx.AppendLine($"Question de l'exercice : {s.Question}");
        ctx.AppendLine("Options : " + string.Join(" / ", s.Options.Select(o => o.Label)));
        ctx.AppendLine($"Réponse du joueur : {Label(s, e.Chosen)} — verdict : {SessionReportBuilder.VerdictName(e.Verdict)}.");
        ctx.AppendLine($"Réponse recommandée par le moteur : {Label(s, e.Result.RecommendedOption)}.");
        ctx.AppendLine($"Source de la correction : {CoachExplainer.SourceName(e.Result.Source)}. Limites : {e.Result.Limits}");
        ctx.AppendLine($"Explication déjà affichée au joueur : {explanation}");

        var facts = new List<string>(e.Result.Facts);
        if (e.Result.Equity is { } eq) facts.Add($"Équité du joueur : {eq.ToString("P1", Fr)}");
        if (e.Result.RequiredEquity is { } req) facts.Add($"Équité requise pour payer : {req.ToString("P1", Fr)}");
        if (e.Result.Outs is { } outs) facts.Add($"Outs : {outs}" + (e.Result.OutCards.Count > 0 ? $" ({Card.Format(e.Result.OutCards)})" : ""));
        // With this format, 1.5 shows as "+1,50", -0.25 as "-0,25" and 0 as "0" in fr-FR.
        foreach (var (opt, ev) in e.Result.EvBb) facts.Add($"EV de « {Label(s, opt)} » : {ev.ToString("+0.00;-0.00;0", Fr)} {e.Result.EvUnit}");
        // Only mixed frequencies strictly between 0 and 1 are listed. Pure choices at 0 or 1 are
        // left out.
        foreach (var (opt, f) in e.Result.Frequencies.Where(x => x.Value is > 0 and < 1))
            facts.Add($"Fréquence de « {Label(s, opt)} » à l'équilibre : {f.ToString("P0", Fr)}");
        // The loss line is added only when a positive loss was measured.
        if (e.EvLossBb is > 0) facts.Add($"EV perdue par la réponse du joueur : {e.EvLossBb.Value.ToString("0.00", Fr)} BB");
        return (ctx.ToString(), facts);
    }

    /// <summary>Le profil d'entraînement du joueur, pour discuter avec le coach sans exercice précis : niveaux
    /// mesurés, formats joués, erreurs majeures récentes, objectif et positionnement déclarés.</summary>
    public static (string Context, List<string> Facts) ForProfile()
    {
        var ctx = new System.Text.StringBuilder("Conversation générale avec le coach depuis l'onglet Coach IA. Profil d'entraînement du joueur :\n");
        var facts = new List<string>();
        var global = S.Progress.GlobalRating();
        // The global rating is rounded to a whole number out of 100.
        facts.Add($"Niveau global mesuré : {global:0}/100 ({ProgressService.LevelName(ProgressService.LevelOf(global))})");
        foreach (var r in S.Academy.GetSkills(1))
            facts.Add(r.Rated
                ? $"{Skills.Get(r.Skill).Name} : {r.Rating:0}/100 ({ProgressService.LevelName(ProgressService.LevelOf(r.Rating))}), {r.Attempts} exercices, {r.SuccessRate:P0} de réussite"
                : $"{Skills.Get(r.Skill).Name} : pas encore évaluée");
        // Only blunders from the last 14 days count. Skills are ranked by number of blunders, and
        // at most three are listed.
        var since = DateTimeOffset.Now.AddDays(-14);
        foreach (var grp in S.Academy.GetAttempts(1, since: since).Where(a => a.Verdict == Verdict.MajorError)
                     .GroupBy(a => a.Skill).OrderByDescending(g => g.Count()).Take(3))
            facts.Add($"Erreurs majeures sur 14 jours en « {Skills.Get(grp.Key).Name} » : {grp.Count()}");

        var profile = S.Academy.GetProfile(1);
        ctx.AppendLine($"Formats joués : {string.Join(", ", profile.PreferredFormats.Select(Skills.FormatName))}.");
        if (profile.SelfLevel is { } self) ctx.AppendLine($"Positionnement déclaré : {SelfLevels.Get(self).Name}.");
        if (!string.IsNullOrWhiteSpace(profile.Objective)) ctx.AppendLine($"Objectif : {profile.Objective}.");
        return (ctx.ToString(), facts);
    }

    /// <summary>
    /// If no option has this id, the raw id is shown instead of a label.
    /// </summary>
    private static string Label(Situation s, string option) => s.Options.FirstOrDefault(o => o.Id == option)?.Label ?? option;

    private static IReadOnlyList<VoiceChoice> SafeVoices()
    {
        var list = VoiceService.NaturalVoices.Select(v => new VoiceChoice(v.Item1, v.Item2)).ToList();
        try { list.AddRange(VoiceService.FrenchVoices.Select(v => new VoiceChoice(v, v.Replace("Microsoft ", "") + " · voix Windows"))); }
        catch (Exception) { }   // SAPI indisponible : la liste reste celle des voix naturelles
        return list;
    }

    /// <summary>Enregistre un réglage. En vue de conception les services ne sont pas créés : rien n'est enregistré.</summary>
    private static void Persist(Action change)
    {
        if (App.Services is null) return;
        // A failure while changing or saving a setting is swallowed, so the UI value stays as
        // chosen even if it was not saved.
        try { change(); S.SaveSettings(); } catch (Exception) { }
    }

    partial void OnSpeakAnswersChanged(bool value)
    {
        Persist(() => S.Settings.CoachSpeak = value);
        // Turning off spoken answers cuts a reading in progress, but not during a call, where
        // speech belongs to the hands-free loop.
        if (!value && !ConversationActive) StopVoice();
    }

    partial void OnVoiceChanged(string? value)
    {
        Persist(() => S.Settings.CoachNaturalVoice = value ?? "");
        // Persist checks for design time itself, but this call uses S directly and needs its own
        // check.
        if (App.Services is not null) S.Voice.PrepareNaturalVoice(value);
    }

    partial void OnShowTranscriptChanged(bool value)
    {
        Persist(() => S.Settings.CoachHandsFree = value);
    }

    private void SetState(string state)
    {
        VoiceState = state;
        VoiceStateText = state switch
        {
            "listening" => "Je vous écoute…",
            "thinking" => "Je réfléchis…",
            "speaking" => "Le coach parle · Espace pour l'interrompre",
            _ => "",
        };
    }

    /// <summary>Mode mains-libres : le coach écoute en boucle jusqu'à ce qu'on l'arrête. Chaque silence relance
    /// l'écoute ; deux silences de suite mettent la boucle en pause.</summary>
    [RelayCommand]
    private async Task StartConversationAsync()
    {
        // Guards against starting a second loop, or starting while a typed question is pending.
        if (Locked || ConversationActive || Busy) return;
        Error = null;
        ConversationActive = true;
        var silences = 0;
        // la bulle du coach suit les phrases au fil de la lecture
        S.Voice.SentenceStarted += OnSentence;
        // l'orbe suit le niveau du micro pendant l'écoute et celui du synthétiseur pendant la réponse
        S.Voice.SpeechLevel += PushLevel;
        try
        {
            while (ConversationActive)
            {
                SetState("listening");
                UserCaption = "";
                string heard;
                try
                {
                    heard = await S.Voice.ListenAsync(level => Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        MicLevel = level;
                        PushLevel(level);
                    }), status => Application.Current.Dispatcher.BeginInvoke(() =>
                    {
                        VoiceStateText = status;
                        // Once listening resumes, the previous "nothing heard" message is cleared.
                        if (status.StartsWith("Je vous écoute")) Error = null;
                    }));
                    MicLevel = 0;
                }
                catch (NothingHeardException ex)
                {
                    // rien compris : la cause est journalisée avec l'état de l'écoute
                    S.Log.Info("voice", "Rien compris : " + S.Voice.LastListenStatus
                        + " · " + (ex.Problem ?? "aucun problème audio signalé"));
                    // EndConversation may run while listening is pending. After the await, the
                    // loop exits instead of reporting a silence.
                    if (!ConversationActive) break;
                    // The first silence only restarts listening. The second in a row pauses the
                    // loop. The count returns to 0 after anything is heard.
                    if (++silences >= 2)
                    {
                        Error = (ex.Problem ?? "Je ne vous ai pas entendu.") +
                            " Conversation en pause : si la jauge du micro ne bouge pas quand vous parlez, vérifiez le micro (Paramètres › Système › Son › Entrée), puis cliquez à nouveau sur « Parler au coach ».";
                        break;
                    }
                    Error = ex.Problem ?? "Je n'ai rien entendu, je vous écoute à nouveau…";
                    continue;
                }
                catch (VoiceException ex)
                {
                    S.Log.Error("voice", "Écoute impossible : " + ex.Message + " · " + S.Voice.LastListenStatus, ex.InnerException);
                    Error = ex.Message;
                    break;
                }
                // Same check for a successful listen: a result that arrives after the call was
                // ended is dropped.
                if (!ConversationActive) break;
                silences = 0;
                UserCaption = heard;
                if (!await SpokenTurnAsync(heard)) break;   // refus du serveur : la boucle s'arrête
            }
        }
        finally
        {
            // The handlers are removed on every exit path. Otherwise each new conversation would
            // add another subscription and push levels several times.
            S.Voice.SentenceStarted -= OnSentence;
            S.Voice.SpeechLevel -= PushLevel;
            // The avatar is reset to rest, whatever level the last push left.
            AvatarLevel = 0;
            ConversationActive = false;
            SetState("idle");
        }
    }

    private void OnSentence(string sentence)
    {
        CoachCaption = sentence;
        // The state is set only on the first sentence of an answer. Later sentences update just
        // the caption.
        if (VoiceState != "speaking") SetState("speaking");
    }

    /// <summary>Un pas de parole : la question envoyée au coach, sa réponse lue au fil de l'eau. Renvoie false si le
    /// serveur refuse (abonnement absent) pour sortir de la boucle mains-libres.</summary>
    private async Task<bool> SpokenTurnAsync(string question)
    {
        // History is taken before the new question is added, so the question travels only in the
        // request and is not repeated in the history.
        var history = Lines.Select(l => new MelnoVel.Account.CoachMessage(l.FromCoach ? "assistant" : "user", l.Text)).ToList();
        Lines.Add(new ChatLine(false, question));
        HasLines = true;
        SetState("thinking");
        CoachCaption = "";
        // One source per spoken turn. Interrupt and EndConversation cancel it through _turn. The
        // finally block disposes it and sets it back to null, so those commands do nothing between
        // turns.
        _turn = new CancellationTokenSource();
        var answer = new System.Text.StringBuilder();
        var pending = new System.Text.StringBuilder();
        try
        {
            var stream = await S.Account.OpenCoachStreamAsync(new MelnoVel.Account.CoachAskRequest(question, _context, _facts, LevelCode(), history, true, StudentProfile(), Mode), _turn.Token);
            RemainingText = stream.RemainingToday is { } n ? $"{n} question(s) restante(s) aujourd'hui" : "";
            await foreach (var part in stream.Chunks.WithCancellation(_turn.Token))
            {
                answer.Append(part); pending.Append(part);
                // Complete sentences are queued while the answer is still streaming, so speech
                // starts before the full answer has arrived.
                foreach (var s in VoiceService.TakeSentences(pending)) S.Voice.Enqueue(s, Voice, S.Settings.CoachVoiceRate);
            }
            // Whatever is left once the stream ends is queued too. An answer that stops without a
            // sentence end is still spoken.
            if (pending.ToString().Trim() is { Length: > 0 } rest) S.Voice.Enqueue(rest, Voice, S.Settings.CoachVoiceRate);
            Lines.Add(new ChatLine(true, answer.ToString().Trim()));
            // The turn ends only when queued speech has finished, so the loop does not start
            // listening again while the coach is talking.
            await S.Voice.WhenQuietAsync();
            return true;
        }
        catch (OperationCanceledException)
        {
            // On interrupt the partial answer is kept with a trailing " …". If nothing had arrived
            // yet, no coach line is added. Returning true lets the loop listen again unless
            // EndConversation cleared ConversationActive.
            if (answer.Length > 0) Lines.Add(new ChatLine(true, answer.ToString().Trim() + " …"));
            return true;
        }
        catch (MelnoVel.Account.AccountException ex)
        {
            // The coach line is not yet added at this point, so the last line is the question
            // added above. Removing it leaves the chat as it was before the turn.
            Lines.RemoveAt(Lines.Count - 1);
            HasLines = Lines.Count > 0;
            Error = ex.Message;
            // A refusal can follow a change in account features, so Locked is evaluated again.
            OnPropertyChanged(nameof(Locked));
            return false;
        }
        finally { _turn.Dispose(); _turn = null; }
    }

    /// <summary>Interrompt le coach qui parle (barre Espace).</summary>
    [RelayCommand(CanExecute = nameof(ConversationActive))]
    private void Interrupt()
    {
        // pendant l'écoute, il n'y a rien à interrompre
        if (VoiceState == "listening") return;
        // Cancelling the turn makes SpokenTurnAsync return true, so the loop goes back to
        // listening rather than ending.
        _turn?.Cancel();
        S.Voice.StopSpeaking();
    }

    [RelayCommand]
    private void EndConversation()
    {
        // ConversationActive is cleared before cancelling, so the loop sees it as false when the
        // cancelled turn returns and exits.
        ConversationActive = false;
        _turn?.Cancel();
        StopVoice();
    }

    /// <summary>Bouton « Écouter » sous une réponse : lit la réponse à voix haute. Ignoré pendant l'appel pour ne pas
    /// mêler deux lectures.</summary>
    [RelayCommand]
    private async Task ReadAsync(string? text)
    {
        // Ignored during a call, so two readings never overlap.
        if (string.IsNullOrWhiteSpace(text) || ConversationActive) return;
        await Say(text);
    }

    /// <summary>Coupe la synthèse vocale en cours, sans toucher aux réglages.</summary>
    [RelayCommand]
    private void StopVoice()
    {
        if (App.Services is null) return;   // vue de conception : aucun service, rien à couper
        S.Voice.StopSpeaking();
        S.Voice.CancelListeningAsync();
    }

    private async Task Say(string text)
    {
        Speaking = true;
        S.Voice.SpeechLevel += PushLevel;
        try { await S.Voice.SpeakAsync(text, Voice, S.Settings.CoachVoiceRate); }
        catch (VoiceException ex) { Error = ex.Message; }
        catch (Exception ex) { Error = "Lecture à voix haute impossible : " + ex.Message; }
        finally { Speaking = false; S.Voice.SpeechLevel -= PushLevel; AvatarLevel = 0; }
    }

    /// <summary>Repositionne le coach sur un nouveau contexte : efface la conversation et propose des questions.</summary>
    public void SetContext(string context, IReadOnlyList<string> facts, IEnumerable<string> suggestions)
    {
        _context = context;
        _facts = facts;
        if (App.Services is not null) EndConversation();   // en appel, une nouvelle situation coupe la boucle mains-libres
        Lines.Clear();
        HasLines = false;
        Error = null;
        Input = "";
        Suggestions.Clear();
        foreach (var s in suggestions) Suggestions.Add(s);
        // A new context refreshes Locked in case the account changed while the panel was hidden.
        OnPropertyChanged(nameof(Locked));
    }

    private bool CanSend() => !Busy;

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync(string? preset)
    {
        // A suggestion passed as preset takes precedence over the typed input. Both are trimmed
        // before the checks.
        var question = (string.IsNullOrWhiteSpace(preset) ? Input : preset).Trim();
        if (question.Length == 0 || Busy) return;
        // The limit applies after trimming. Longer text is refused without touching the chat or
        // the input.
        if (question.Length > MelnoVel.Account.CoachLimits.MaxQuestionLength) { Error = "Question trop longue : résumez-la en quelques phrases."; return; }

        Error = null;
        var history = Lines.Select(l => new MelnoVel.Account.CoachMessage(l.FromCoach ? "assistant" : "user", l.Text)).ToList();
        Lines.Add(new ChatLine(false, question));
        HasLines = true;
        Input = "";
        Busy = true;
        try
        {
            var answer = await S.Account.AskCoachAsync(new MelnoVel.Account.CoachAskRequest(question, _context, _facts, LevelCode(), history, false, StudentProfile(), Mode));
            Lines.Add(new ChatLine(true, answer.Answer));
            RemainingText = answer.RemainingToday is { } n ? $"{n} question(s) restante(s) aujourd'hui" : "";
            // la réponse est arrivée : on libère la saisie avant la lecture à voix haute
            Busy = false;
            if (SpeakAnswers) await Say(answer.Answer);
        }
        catch (MelnoVel.Account.AccountException ex)
        {
            // The question line is taken back out, and the text is put back in the input box so it
            // can be sent again.
            Lines.RemoveAt(Lines.Count - 1);
            HasLines = Lines.Count > 0;
            Input = question;
            Error = ex.Message;
            OnPropertyChanged(nameof(Locked));
        }
        finally { Busy = false; }
    }

    [RelayCommand]
    private Task SuggestAsync(string? question) => SendAsync(question);

    [RelayCommand]
    private void Upgrade() => PageViewModel.NavigateTo?.Invoke(typeof(AccountViewModel), null);

    /// <summary>
    /// With AvatarLevel 0 the halo stays at scale 1 with opacity 0.35. At 1 it grows to 1.16 with
    /// full opacity, and the face grows only to 1.012.
    /// </summary>
    public double HaloScale => 1 + 0.16 * AvatarLevel;
    public double HaloFrameScale => 1 + 0.06 * AvatarLevel;
    public double HaloOpacity => 0.35 + 0.65 * AvatarLevel;
    public double FaceScale => 1 + 0.012 * AvatarLevel;
    /// <summary>Libellé de l'état affiché dans le badge.</summary>
    public string BadgeText => VoiceState switch
    {
        "listening" => "Vous écoute",
        "thinking" => "Réfléchit",
        "speaking" => "Vous parle",
        _ => ConversationActive ? "En appel" : "En ligne",
    };

    /// <summary>Pousse le niveau d'animation de l'orbe, lissé pour ne pas l'agiter.</summary>
    private void PushLevel(double target)
        => AvatarLevel = AvatarLevel * 0.45 + Math.Clamp(target, 0, 1) * 0.55;

    [RelayCommand]
    private void AvatarClick()
    {
        // When locked, clicking the avatar opens the account page instead of starting a call.
        if (Locked) { Upgrade(); return; }
        // During a call the same click interrupts the coach instead of starting a second loop.
        if (!ConversationActive) _ = StartConversationAsync();
        else Interrupt();
    }
}

namespace MelnoVel.App.ViewModels;

/// <summary>Module Coach IA — échanges texte avec un coach capable d'analyser vos mains.</summary>
public sealed class CoachViewModel : PageViewModel
{
    /// <summary>Le fil de discussion.</summary>
    public CoachChatViewModel Chat { get; } = new();

    public override string Title => "Coach IA";

    /// <summary>
    /// Memory and allowed paths are read from the profile only when the thread is empty, so a
    /// profile change reaches the coach only in a fresh thread.
    /// </summary>
    public override void OnShown()
    {
        // Ne pose le contexte que pour un fil neuf : on conserve la conversation en cours.
        if (Chat.HasLines) return;
        var (memory, allowedPaths) = CoachChatViewModel.ForProfile();
        Chat.SetContext(memory, allowedPaths, new[]
        {
            "Sur quoi dois-je travailler en priorité ?",
            "Explique-moi la cote du pot simplement",
            "Comment jouer un tapis court en fin de tournoi ?",
            "Quelles mains ouvrir au bouton ?",
        });
    }
}

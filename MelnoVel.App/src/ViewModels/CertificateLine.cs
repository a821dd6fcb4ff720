namespace MelnoVel.App.ViewModels;

/// <summary>
/// One certificate line on the Account screen — pairs a rank exam with the
/// label shown for it.
/// </summary>
public sealed record CertificateLine(MelnoVel.Core.Academy.RankExamRecord Exam, string Label);

/*
 * Renders a grade certificate off screen as a WPF visual tree, rasterizes it to a PNG under the
 * user's Pictures folder, and can open that file with the shell. Create looks up the rank, stacks
 * centered text lines built by Line inside a bordered card, and places the card in a fixed-size
 * grid. It then forces layout by hand, since the tree is never shown in a window, renders it to a
 * bitmap and encodes it. Open takes the returned path and hands it to the system's default viewer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MelnoVel.Core.Academy;

namespace MelnoVel.App;

/// <summary>Génère un certificat de grade en image (PNG) qu'on peut partager ou imprimer.</summary>
public static class Certificates
{
    /// <summary>
    /// Fixed French culture, so the percentage and date on the certificate don't depend on the
    /// machine's regional settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Fr = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

    /// <summary>
    /// Recomputed on each access; Create makes sure the folder exists before writing into it.
    /// </summary>
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "MelnoVel AI");

    /// <summary>Construit le certificat et l'enregistre ; renvoie le chemin du fichier.</summary>
    public static string Create(RankExamRecord exam, string playerName)
    {
        var rank = Ranks.Get(exam.Rank);
        var cyan = new SolidColorBrush(Color.FromRgb(34, 211, 238));
        var violet = new SolidColorBrush(Color.FromRgb(167, 139, 250));
        var text = new SolidColorBrush(Color.FromRgb(230, 237, 247));
        var dim = new SolidColorBrush(Color.FromRgb(138, 155, 184));

        // The last argument of each Line call is its top margin, which sets the vertical spacing;
        // the whole stack is centered vertically in the card.
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(Line("MELNOVEL AI", 30, cyan, FontWeights.SemiBold, 0));
        stack.Children.Add(Line("Certificat de grade", 64, text, FontWeights.SemiBold, 24));
        stack.Children.Add(Line("décerné à", 30, dim, null, 40));
        stack.Children.Add(Line(playerName, 72, text, FontWeights.Bold, 6));
        stack.Children.Add(Line("qui a réussi l'examen de passage au grade", 30, dim, null, 40));
        stack.Children.Add(Line(rank.Name.ToUpperInvariant(), 96, violet, FontWeights.Bold, 6));
        stack.Children.Add(Line(rank.Description, 26, dim, null, 10));
        // "P0" multiplies the score by 100 and rounds to a whole percent, so a score of 0.856
        // prints as "86 %" in fr-FR.
        stack.Children.Add(Line($"{exam.Score.ToString("P0", Fr)} de bonnes réponses sur {exam.Questions} situations · {exam.At.LocalDateTime.ToString("d MMMM yyyy", Fr)}",
            28, text, FontWeights.SemiBold, 50));
        stack.Children.Add(Line("Formation au poker Texas Hold'em · aucun jeu d'argent · entrainement-cartes.example", 22, dim, null, 50));

        // The 1600×1000 card sits in a 1680×1080 host; with fixed sizes the grid centers it,
        // leaving a 40-unit dark band on each side.
        var card = new Border
        {
            Width = 1600, Height = 1000,
            CornerRadius = new CornerRadius(28),
            BorderThickness = new Thickness(6),
            BorderBrush = new LinearGradientBrush(Color.FromRgb(34, 211, 238), Color.FromRgb(167, 139, 250), 0),
            Background = new LinearGradientBrush(Color.FromRgb(6, 10, 19), Color.FromRgb(20, 27, 51), 45),
            Child = stack,
        };

        // Rendu hors écran : la pile centrée dans la carte, sur un fond sombre uni.
        var host = new Grid { Width = 1680, Height = 1080, Background = new SolidColorBrush(Color.FromRgb(3, 6, 12)) };
        host.Children.Add(card);
        // Measure, Arrange and UpdateLayout must run before Render: the tree has no window, so
        // without them the elements would have no size and the bitmap would come out empty.
        host.Measure(new Size(host.Width, host.Height));
        host.Arrange(new Rect(0, 0, host.Width, host.Height));
        host.UpdateLayout();

        // At 96 DPI one device-independent unit maps to one pixel, so the PNG is exactly 1680×1080
        // pixels.
        var bmp = new RenderTargetBitmap((int)host.Width, (int)host.Height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(host);

        Directory.CreateDirectory(Folder);
        // The name depends only on the rank name and the local day, so a second certificate for
        // the same rank on the same day replaces the first, because File.Create truncates.
        var path = Path.Combine(Folder, $"Certificat-{rank.Name}-{exam.At.LocalDateTime:yyyy-MM-dd}.png");
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // Disposing the stream closes it, so the file is complete before its path is returned.
        using (var file = File.Create(path)) encoder.Save(file);
        return path;
    }

    /// <summary>Ouvre le certificat dans la visionneuse du système.</summary>
    public static void Open(string file)
    {
        // UseShellExecute lets the OS pick the application associated with .png; any failure is
        // swallowed, and the caller gets no signal.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// Every line is centered and wraps within 80-unit side margins in Segoe UI; a null weight
    /// falls back to Normal.
    /// </summary>
    private static TextBlock Line(string s, double size, Brush color, FontWeight? weight = null, double top = 0) => new()
    {
        Text = s, FontSize = size, Foreground = color, FontWeight = weight ?? FontWeights.Normal,
        TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(80, top, 80, 0), TextWrapping = TextWrapping.Wrap, FontFamily = new FontFamily("Segoe UI"),
    };
}

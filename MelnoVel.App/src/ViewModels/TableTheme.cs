/*
 * Defines a fixed catalogue of table colour schemes for the trainer. Each entry pairs an Id and a
 * display name with brushes for the felt, rail, bet line, card backs, logo and pot, plus two glow
 * colours. All catalogue brushes are built once, when the static list is initialised, by small
 * helpers that parse hex strings and freeze each result. Callers pick a scheme with Get, which
 * falls back to the first entry for an unknown or null id.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MelnoVel.App.ViewModels;

/// <summary>
/// Un jeu de couleurs de la table du trainer. Les couleurs vivent ICI
/// (catalogue) et sont appliquees en statique sur le feutre.
/// </summary>
public sealed class TableTheme
{
    /// <summary>
    /// Id is the value stored in the settings and matched by Get; Name is the label shown for the
    /// theme.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Every brush here is required, so each catalogue entry must set all eight brushes and both
    /// glow colours; only LogoText may be left out.
    /// </summary>
    public required Brush Felt { get; init; }
    public required Brush Rail { get; init; }
    public required Brush RailEdge { get; init; }
    public required Brush BetLine { get; init; }
    public required Brush CardBack { get; init; }
    public required Brush CardBackBorder { get; init; }
    public required Brush Logo { get; init; }
    public required Brush Pot { get; init; }

    /// Couleur des halos (contour colore des avatars, reflet sous le pot) —
    /// le gold reste de l'or, le velours rouge prend des reflets rouges.
    public required Color Glow { get; init; }
    /// Couleur du neon qui borde la main du hero.
    public required Color CardGlow { get; init; }
    /// Sigle du logo, facultatif.
    public string? LogoText { get; init; }

    /// Motif de maillage (croisillon fin) superpose au feutre fixe.
    public Brush CardPattern { get; } = Pattern();
    /// Reflet en diagonale, police de brillance du feutre.
    public Brush Sheen { get; } = Freeze(new LinearGradientBrush(
        Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
        new Point(0, 0), new Point(1, 1)));

    /// <summary>
    /// Returning Name lets a list bound to All display each theme by its name.
    /// </summary>
    public override string ToString() => Name;

    // ------------------------------------------------------- outils internes

    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>
    /// Freezing makes the object read-only, so one instance can be shared by every element that
    /// uses the theme. Returning the argument lets each helper build, freeze and return in one
    /// expression.
    /// </summary>
    private static T Freeze<T>(T b) where T : Freezable { b.Freeze(); return b; }

    /// <summary>
    /// The centre colour covers offsets 0 to 0.25, so the inner quarter of the radius is flat
    /// before fading to the edge colour at 1. With a radius of 0.62 of the bounding box, the edge
    /// colour is reached just past the middle of each side, while the corners, about 0.71 from the
    /// centre, are padded with the edge colour.
    /// </summary>
    private static Brush Radial(string center, string edge)
    {
        var stops = new GradientStopCollection
        {
            new(C(center), 0.0),
            new(C(center), 0.25),   // grande zone d'un seul tenant sous les cartes
            new(C(edge), 1.0),
        };
        return Freeze(new RadialGradientBrush(stops) { RadiusX = 0.62, RadiusY = 0.62 });
    }

    /// <summary>
    /// Spreads the stops evenly along the top-left to bottom-right diagonal: three colours get
    /// offsets 0, 0.5 and 1. A single colour gets offset 0 instead of computing 0/0.
    /// </summary>
    private static Brush Linear(params string[] colors)
        => Freeze(new LinearGradientBrush(
            new GradientStopCollection(colors.Select((c, i) => new GradientStop(C(c), colors.Length == 1 ? 0 : (double)i / (colors.Length - 1)))),
            new Point(0, 0), new Point(1, 1)));

    private static Brush Solid(string c) => Freeze(new SolidColorBrush(C(c)));

    /// <summary>
    /// Builds a tiled cross-hatch from one 8×8 tile holding both diagonals, drawn with a thin,
    /// semi-transparent white pen. Absolute viewport and viewbox units keep each tile 8 units wide
    /// whatever the size of the element it fills, so the mesh keeps the same density instead of
    /// stretching.
    /// </summary>
    private static Brush Pattern()
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)), 0.8);
        var geo = new GeometryGroup
        {
            Children =
            {
                new LineGeometry(new Point(0, 0), new Point(8, 8)),
                new LineGeometry(new Point(8, 0), new Point(0, 8)),
            },
        };
        var brush = new DrawingBrush(new GeometryDrawing(null, pen, geo))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 8, 8), ViewboxUnits = BrushMappingMode.Absolute,
        };
        return Freeze(brush);
    }

    // -------------------------------------------------------------- catalogue

    public static TableTheme Get(string id) => All.FirstOrDefault(t => t.Id == id) ?? All[0];

    /// <summary>
    /// Order matters: Get falls back to index 0, and the trainer treats the first two entries as
    /// free themes. Eight-digit hex strings carry an alpha byte first, which gives the translucent
    /// brushes.
    /// </summary>
    public static IReadOnlyList<TableTheme> All { get; } = new[]
    {
        new TableTheme
        {
            Id = "neon", Name = "Néon",
            Felt = Radial("#11695A", "#052620"),                                 // vert d'origine, PAS le bleu pétrole neon
            Rail = Linear("#22D3EE", "#6366F1", "#A78BFA"),
            RailEdge = Solid("#9922D3EE"), BetLine = Solid("#5522D3EE"),
            CardBack = Linear("#22D3EE", "#A78BFA"), CardBackBorder = Solid("#CCFFFFFF"),
            Logo = Solid("#2622D3EE"), Pot = Solid("#FDE68A"),
            Glow = C("#22D3EE"), CardGlow = C("#22D3EE"),
        },
        new TableTheme
        {
            Id = "casino", Name = "Casino royal",
            Felt = Radial("#1E8A47", "#0A3A1C"),                                 // vert velours
            Rail = Linear("#3E2510", "#8B5A2B", "#5A3A1E", "#2B1709"),           // bois
            RailEdge = Solid("#C9A227"), BetLine = Solid("#66F5E7B0"),
            CardBack = Linear("#B91C1C", "#5B0A1F"), CardBackBorder = Solid("#E8D48A"),
            Logo = Solid("#30F5E7B0"), Pot = Solid("#FDE68A"),
            Glow = C("#000000"),                                                 // halos NOIRS sur ce theme
            CardGlow = C("#000000"),
        },
        new TableTheme
        {
            Id = "gold", Name = "Noir et or",
            Felt = Radial("#26262D", "#050507"),
            Rail = Linear("#1A1A1A", "#3A3A3A", "#0A0A0A"),
            RailEdge = Solid("#D4AF37"), BetLine = Solid("#66D4AF37"),
            CardBack = Linear("#111111", "#2A2416"), CardBackBorder = Solid("#D4AF37"),
            Logo = Solid("#40D4AF37"), Pot = Solid("#F3D27A"),
            Glow = C("#D4AF37"),
            CardGlow = C("#D4AF37"),
        },
        new TableTheme
        {
            Id = "ocean", Name = "Océan",
            Felt = Radial("#11609A", "#051A33"),
            Rail = Linear("#E2E8F0", "#94A3B8", "#475569"),                        // nickel : rail contrasté
            RailEdge = Solid("#CBD5E1"), BetLine = Solid("#5538BDF8"),
            CardBack = Linear("#0EA5E9", "#1E3A8A"), CardBackBorder = Solid("#E0F2FE"),
            Logo = Solid("#3038BDF8"), Pot = Solid("#BAE6FD"),
            Glow = C("#38BDF8"),
            CardGlow = C("#38BDF8"),
        },
        new TableTheme
        {
            Id = "synthwave", Name = "Synthwave",
            Felt = Radial("#4C1D95", "#12002B"),
            Rail = Linear("#F472B6", "#FB923C", "#F472B6"),                         // rose-orange
            RailEdge = Solid("#FBCFE8"), BetLine = Solid("#77F472B6"),
            CardBack = Linear("#EC4899", "#F97316"), CardBackBorder = Solid("#FDF2F8"),
            Logo = Solid("#40F472B6"), Pot = Solid("#FBCFE8"),
            Glow = C("#EC4899"),
            CardGlow = C("#F472B6"),
        },
        new TableTheme
        {
            Id = "velvet", Name = "Velours rouge",
            Felt = Radial("#8B1E2B", "#2A0509"),
            Rail = Linear("#1C1917", "#44403C", "#0C0A09"),
            RailEdge = Solid("#C9A227"), BetLine = Solid("#55FDE68A"),
            CardBack = Linear("#1E3A8A", "#0F172A"), CardBackBorder = Solid("#E8D48A"),
            Logo = Solid("#30FDE68A"), Pot = Solid("#FDE68A"),
            Glow = C("#7F1D1D"),               // velours rouge : reflets ROUGES
            CardGlow = C("#000000"),
        },
    };
}

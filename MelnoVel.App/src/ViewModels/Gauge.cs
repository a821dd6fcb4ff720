using System;
using System.Windows;
using System.Windows.Media;

namespace MelnoVel.App.ViewModels;

/// <summary>The arc geometry of a circular gauge.</summary>
public static class Gauge
{
    /// <summary>A gauge arc for a fraction in 0..1 — a full loop is 0.9999 so the arc does not collapse.</summary>
    public static Geometry Arc(double fraction)
    {
        if (fraction <= 0) return Geometry.Empty;
        // Capped just under one full turn, because an arc ending at its own start point draws
        // nothing.
        fraction = Math.Clamp(fraction, 0.0, 0.9999);

        var angle = fraction * 2 * Math.PI;
        var start = new Point(100, 10);
        var end = new Point(100 + 90 * Math.Sin(angle), 100 - 90 * Math.Cos(angle));

        var figure = new PathFigure { StartPoint = start, IsClosed = false };
        // The large-arc flag is set past half a turn; e.g. 0.75 sweeps 270 degrees.
        figure.Segments.Add(new ArcSegment(end, new Size(90, 90), 0, fraction > 0.5, SweepDirection.Clockwise, true));
        var path = new PathGeometry(new[] { figure });
        path.Freeze();
        return path;
    }
}

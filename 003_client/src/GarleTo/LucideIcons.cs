/*
 * Stores icon outlines as path-data constants and builds a WPF element from one of them. Create
 * parses the geometry into a rounded, stroked Path and places it on a fixed 24-by-24 Canvas. A
 * Viewbox then scales that canvas to the requested size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace GarleTo {
    static class LucideIcons {
        internal const string Edit =
            "M12 20h9 M16.376 3.622a1 1 0 0 1 3.002 3.002L7.368 18.635a2 2 0 0 1-.855.506l-2.872.838a.5 .5 0 0 1-.62-.62l.838-2.872a2 2 0 0 1 .506-.854z M15 5l3 3";
        internal const string Up = "M5 12l7-7 7 7 M12 19V5";
        internal const string Down = "M12 5v14 M19 12l-7 7-7-7";
        internal const string Trash =
            "M3 6h18 M19 6v14c0 1-1 2-2 2H7c-1 0-2-1-2-2V6 M8 6V4c0-1 1-2 2-2h4c1 0 2 1 2 2v2 M10 11v6 M14 11v6";
        internal const string Radar =
            "M19.07 4.93A10 10 0 0 0 6.99 3.34 M4 6h.01 M2.29 9.62A10 10 0 1 0 21.31 8.35 M16.24 7.76A6 6 0 1 0 8.23 16.67 M12 18h.01 M17.99 11.66A6 6 0 0 1 15.77 16.67 M14 12A2 2 0 1 0 10 12A2 2 0 1 0 14 12 M13.41 10.59l5.66-5.66";

        /// <summary>
        /// Geometry.Parse throws on malformed path data, so only well-formed constants like the
        /// ones above should be passed. The stroke brush is shared as given and is not copied.
        /// </summary>
        internal static Viewbox Create(string geometry, double size, Brush stroke) {
            var path = new Path {
                Data = Geometry.Parse(geometry),
                Stroke = stroke,
                StrokeThickness = 2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round
            };
            // The path coordinates are laid out in a 24-unit square, and the canvas keeps that
            // space. The Viewbox scales the canvas and the 2-unit stroke together, so a size of 12
            // halves both the outline and the line width.
            var canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(path);
            // The icon takes no hit testing, so clicks and hover pass through to whatever control
            // hosts it.
            return new Viewbox { Width = size, Height = size, Child = canvas, IsHitTestVisible = false };
        }
    }
}

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Dorridor.Utilities
{
    /// <summary>
    /// Draws the ribbon and logo icons: a rounded square in a colour taken from the icon name, with
    /// the name's capital letters. Files are kept under the temp folder and reused.
    /// </summary>
    public static class IconGenerator
    {
        public static string CreateIcon(string iconName, int size)
        {
            string folder = Path.Combine(Path.GetTempPath(), "Dorridor", "Icons");
            string path = Path.Combine(folder, $"{iconName}_{size}.png");
            if (File.Exists(path)) return path;

            Directory.CreateDirectory(folder);

            // The colour comes from a stable hash of the name (string.GetHashCode differs between
            // runtimes), so an icon keeps its colour from one start to the next.
            int hash = iconName.Aggregate(17, (h, c) => unchecked(h * 31 + c));
            Color color = Color.FromArgb(40 + (hash & 0x7F), 60 + ((hash >> 8) & 0x7F), 90 + ((hash >> 16) & 0x7F));
            string initials = new string(iconName.Where(char.IsUpper).Take(2).ToArray());
            if (initials.Length == 0) initials = iconName.Substring(0, 1).ToUpperInvariant();

            using (var bitmap = new Bitmap(size, size))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float radius = size / 4f;
                using (var shape = new GraphicsPath())
                using (var brush = new SolidBrush(color))
                {
                    shape.AddArc(0, 0, radius * 2, radius * 2, 180, 90);
                    shape.AddArc(size - radius * 2 - 1, 0, radius * 2, radius * 2, 270, 90);
                    shape.AddArc(size - radius * 2 - 1, size - radius * 2 - 1, radius * 2, radius * 2, 0, 90);
                    shape.AddArc(0, size - radius * 2 - 1, radius * 2, radius * 2, 90, 90);
                    shape.CloseFigure();
                    g.FillPath(brush, shape);
                }

                using (var font = new Font("Segoe UI", size * 0.36f, FontStyle.Bold, GraphicsUnit.Pixel))
                using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                {
                    g.DrawString(initials, font, Brushes.White, new RectangleF(0, 0, size, size), format);
                }

                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }
    }
}

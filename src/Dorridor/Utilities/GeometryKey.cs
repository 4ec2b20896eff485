using System.Globalization;
using Autodesk.Revit.DB;

namespace Dorridor.Utilities
{
    /// <summary>
    /// Text keys of places, rounded so that the same place gives the same key: the Room Separator
    /// sync matches its lines with them and Overkill groups duplicates by them.
    /// </summary>
    public static class GeometryKey
    {
        // Ends rounded and put in order, so a line drawn the other way round still matches.
        public static string Line(Curve curve)
        {
            string a = Point(curve.GetEndPoint(0)), b = Point(curve.GetEndPoint(1));
            return string.CompareOrdinal(a, b) <= 0 ? a + ";" + b : b + ";" + a;
        }

        public static string Point(XYZ p)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:F4},{1:F4},{2:F4}", p.X, p.Y, p.Z);
        }
    }
}

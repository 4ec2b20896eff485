using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Dorridor.Utilities
{
    /// <summary>
    /// One TEXT or MTEXT entity of a DXF file: its insertion point in drawing units and its plain
    /// string.
    /// </summary>
    public class DxfText
    {
        public double X { get; set; }
        public double Y { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Reads the model space texts of an ASCII DXF file (its ENTITIES section). Revit's API gives no
    /// access to text inside a CAD link, so the linked file is read directly.
    /// </summary>
    public static class DxfTextReader
    {
        public static List<DxfText> Read(string path)
        {
            var texts = new List<DxfText>();
            string[] lines = File.ReadAllLines(path);
            DxfText current = null;
            bool isMText = false;
            string mtextStart = "";
            string entity = "";
            bool inEntities = false;

            // A DXF file is a list of pairs: a group code line, then its value line.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                string code = lines[i].Trim();
                string value = lines[i + 1];
                if (code == "0")
                {
                    Finish(texts, current, isMText, mtextStart);
                    entity = value.Trim();
                    if (entity == "ENDSEC") inEntities = false;
                    isMText = entity == "MTEXT";
                    current = inEntities && (isMText || entity == "TEXT") ? new DxfText { Text = "" } : null;
                    mtextStart = "";
                }
                else if (code == "2" && entity == "SECTION")
                {
                    // Block definitions hold texts in the block's own coordinates; only ENTITIES is the drawing.
                    inEntities = value.Trim() == "ENTITIES";
                }
                else if (current != null)
                {
                    switch (code)
                    {
                        case "10": current.X = double.Parse(value.Trim(), CultureInfo.InvariantCulture); break;
                        case "20": current.Y = double.Parse(value.Trim(), CultureInfo.InvariantCulture); break;
                        case "1": current.Text = value; break;
                        // MTEXT longer than 250 characters comes in chunks of code 3 before the last one.
                        case "3": mtextStart += value; break;
                        // 67 = 1 puts the text on a paper space layout.
                        case "67": if (value.Trim() == "1") current = null; break;
                    }
                }
            }
            Finish(texts, current, isMText, mtextStart);
            return texts;
        }

        private static void Finish(List<DxfText> texts, DxfText text, bool isMText, string mtextStart)
        {
            if (text == null) return;
            // DXF of AutoCAD 2004 and older writes letters outside its code page as \U+XXXX.
            string plain = Regex.Replace(isMText ? mtextStart + text.Text : text.Text, @"\\U\+([0-9A-Fa-f]{4})",
                m => ((char)System.Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            text.Text = isMText ? StripMTextCodes(plain) : plain;
            texts.Add(text);
        }

        /// <summary>
        /// Removes MTEXT formatting: codes with a value up to ';' (\f, \H, \C, ...), paragraph
        /// breaks and hard spaces, one-letter switches and grouping braces; escaped characters are kept.
        /// </summary>
        public static string StripMTextCodes(string text)
        {
            text = Regex.Replace(text, @"\\[ACcFfHpQTW][^;]*;", "");
            text = Regex.Replace(text, @"\\P|\\~", " ");
            text = Regex.Replace(text, @"\\[LlOoKk]", "");
            text = Regex.Replace(text, @"(?<!\\)[{}]", "");
            text = Regex.Replace(text, @"\\([\\{}])", "$1");
            return text.Trim();
        }
    }
}

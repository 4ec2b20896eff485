/*
 * Plain data record pairing old and new names, a validity flag and a Revit element.
 */
using Autodesk.Revit.DB;

namespace Dorridor.Views
{
    public class RenameItem
    {
        public string OldName { get; set; }
        public string NewName { get; set; }
        public bool IsValid { get; set; }
        public Element TypeElement { get; set; }
    }
}

/*
 * Holds one element's parameter name with its current value and proposed replacement value.
 */
using Autodesk.Revit.DB;

namespace Dorridor.Views
{
    public class FindReplaceItem
    {
        public Element Element { get; set; }
        public string ParamName { get; set; }
        public string CurrentValue { get; set; }
        public string NewValue { get; set; }
    }
}

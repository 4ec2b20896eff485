using Autodesk.Revit.DB;

namespace Dorridor
{
    /// <summary>
    /// Element ids are 64-bit since Revit 2024; these keep the forms' id handling in one place.
    /// </summary>
    public static class ElementIdFactory
    {
        public static ElementId Create(long id)
        {
            return new ElementId(id);
        }

        public static long GetIdValue(this ElementId id)
        {
            return id.Value;
        }
    }
}

namespace Dorridor.Commands
{
    /// <summary>
    /// One CAD link or import as the CAD manager lists it. No text is null, since the search lowers
    /// each of them.
    /// </summary>
    public class CadModel
    {
        public long ElementId { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string ViewSpecificText { get; set; }
        public string OwnerViewName { get; set; }
        public string FilePath { get; set; }
        public string CreatorName { get; set; }
        public string CadCreationDate { get; set; }
        public string CadModificationDate { get; set; }
        public bool IsSelected { get; set; }
    }
}

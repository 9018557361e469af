namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// A toll class offered in the class dropdown (GET api/tolls/lookup/classes).
    /// </summary>
    public class TollClassLookup
    {
        public string ClassCode { get; set; } = string.Empty;
        public string ClassDescription { get; set; } = string.Empty;
    }
}

/*
 * Holds one unit of measure with its sort position and active flag. DisplayLabel gives "KG -
 * Kilogram" for Code KG and Name Kilogram, or just "KG" when Name is blank.
 */
namespace BillingApp.Models
{
    public class MeasureUnit
    {
        public int UnitId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public DateTime CreatedDate { get; set; }
        public DateTime LastUpdated { get; set; }

        /// <summary>Shown in unit pickers: code and name.</summary>
        public string DisplayLabel => string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} - {Name}";
    }
}

/*
 * Describes one field: its ID, display and original names, type, length as text, CSC mandatory
 * flag, availability, and the table, column, join table and join column it maps to.
 */
using System.Web;

namespace velvoVel.Models
{
    public class FieldsDetails
    {
        public int FieldID { get; set; }
        public string FieldName  { get; set; }
        public string FieldNameOriginal { get; set; }
        public string FieldType { get; set; }
        public string Length { get; set; }
        public bool  isMandatoryCSC { get; set; }
        public string Availability { get; set; }
        public string Table { get; set; }
        public string Field { get; set; }
        public string JoinTable { get; set; }
        public string JoinField { get; set; }

    }
}

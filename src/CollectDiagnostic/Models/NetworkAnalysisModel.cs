using System.ComponentModel.DataAnnotations;

namespace CollectDiagnostic.Models
{
    // A saved report row: the report, who ran it for which product, and when.
    public class NetworkAnalysisModel : eToolsReportModel
    {
        [Key]
        public int NetworkAnalysisId { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Userid { get; set; }
        public string Product { get; set; }
    }
}

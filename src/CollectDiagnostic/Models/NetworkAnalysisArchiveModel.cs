using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CollectDiagnostic.Models
{
    // Rows that PurgeData moved out of NetworkAnalysis; each keeps the id it had there.
    public class NetworkAnalysisArchiveModel : eToolsReportModel
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int NetworkAnalysisId { get; set; }
        public DateTime CreatedOn { get; set; }
        public string Userid { get; set; }
        public string Product { get; set; }
    }
}

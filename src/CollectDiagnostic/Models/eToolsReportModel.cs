/*
 * One check of a report, in the shape the eTools API returns as JSON; the saved report tables add
 * their own columns.
 */
namespace CollectDiagnostic.Models
{
    public class eToolsReportModel
    {
        public string Description { get; set; }
        public string Status { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Duration { get; set; }
        public string URL { get; set; }
        public string ResponseMessage { get; set; }
        public string GenericMessage { get; set; }
    }
}

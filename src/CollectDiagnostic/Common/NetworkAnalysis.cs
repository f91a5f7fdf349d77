/*
 * Calls the eTools API synchronously over one HttpClient shared by every instance, blocking until
 * the whole response body is read.
 */
namespace CollectDiagnostic.Common
{
    public class NetworkAnalysis
    {
        private static readonly HttpClient _client = new HttpClient();

        // The eTools API's report for the product: a JSON list of eToolsReportModel.
        public string GetNetworkAnalysisReport(string product)
        {
            // Base and endpoint are joined with nothing between them; a null product becomes an
            // empty escaped value.
            string url = GetConnectionString.GeteToolsAPI() + GetConnectionString.GeteToolsEndpoint() + "?product=" + Uri.EscapeDataString(product ?? string.Empty);
            using HttpResponseMessage response = _client.GetAsync(url).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        }
    }
}

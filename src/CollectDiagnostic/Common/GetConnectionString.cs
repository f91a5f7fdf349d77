/*
 * Reads configuration into one static field, built once per process, so values put into the
 * environment after that are not seen; the JSON file may be absent.
 */
namespace CollectDiagnostic.Common
{
    // Settings from appsettings.json beside the program; environment variables of the same names override them.
    public static class GetConnectionString
    {
        private static readonly IConfiguration _configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .Build();

        /// <summary>
        /// VDPath falls back to an empty string; the other getters give null when their key is
        /// unset.
        /// </summary>
        public static string GetVDPath() => _configuration["VDPath"] ?? string.Empty;

        public static string GeteToolsAPI() => _configuration["eToolsAPI"];

        public static string GeteToolsEndpoint() => _configuration["eToolsEndpoint"];

        public static string GetDBConnection() => _configuration.GetConnectionString("CollectDiagnostic");
    }
}

/*
 * Maps four tables to SQLite, taking the connection string from GetConnectionString whenever a
 * context is configured, so a context is built with new and no options, as GenericRepository and
 * the tests do. The model seeds one sample product and the settings rows that other code reads by
 * key.
 */
using CollectDiagnostic.Common;
using CollectDiagnostic.Models;
using Microsoft.EntityFrameworkCore;

namespace CollectDiagnostic.Data
{
    public class CollectDiagnosticContext : DbContext
    {
        public DbSet<Product> Product { get; set; }
        public DbSet<NetworkAnalysisModel> NetworkAnalysis { get; set; }
        public DbSet<NetworkAnalysisArchiveModel> NetworkAnalysisArchive { get; set; }
        public DbSet<AppSettingsModel> AppSettings { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // The environment override of this connection string is what points the tests at a
            // database file of their own.
            optionsBuilder.UseSqlite(GetConnectionString.GetDBConnection());
        }

        // The seed that Database.EnsureCreated writes into a new database.
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Product>().HasData(new Product { AppCode = "SAMPLE", ProductName = "Sample Product", IsActive = true, MailId = "support@example.com" });
            // All values are stored as strings and parsed where used; the tests replace SMTPPort
            // with their fake server's port, and the empty SMTPPassword makes Email send without
            // credentials.
            var settings = new Dictionary<string, string>
            {
                ["OTPExpiryTime"] = "5",
                ["eOTPDomain"] = "example.com",
                ["eOTPBody"] = "Your one-time password for the network diagnostic reports is {0}. It expires in {1} minutes.",
                ["eOTPSubject"] = "Network diagnostic reports: one-time password",
                ["DateFormat"] = "dd-MMM-yyyy",
                ["TimeFormat"] = "HH:mm:ss",
                ["MinYear"] = "2020",
                ["PageSize"] = "10",
                ["eNetworkAnalysisBody"] = "The network diagnostic of {0} has run. Its reports are at {1}",
                ["eNetworkAnalysisSubject"] = "Network diagnostic of {0} - {1} - {2} - {3}",
                ["CustomerName"] = "Sample Customer",
                ["Environment"] = "Test",
                ["SMTPServer"] = "127.0.0.1",
                ["SMTPPort"] = "8025",
                ["SMTPUserName"] = "collectdiagnostic@example.com",
                ["SMTPPassword"] = ""
            };
            // HasData needs each seeded row's key, here ConfigKey taken from the dictionary key.
            modelBuilder.Entity<AppSettingsModel>().HasData(settings.Select(s => new AppSettingsModel { ConfigKey = s.Key, ConfigValue = s.Value }).ToArray());
        }
    }
}

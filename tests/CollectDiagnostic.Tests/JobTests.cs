/*
 * Runs the program end to end over HTTP on the shared fixture. Pages are checked by matching their
 * HTML, stored rows by reading the database through a new context, and mails by polling the fake
 * SMTP server. Each client keeps its own session, so a test builds clients holding the user or
 * verified state it needs. Every test writes rows under its own user id, which keeps the tests
 * apart although they share one database.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;

namespace CollectDiagnostic.Tests
{
    /// <summary>
    /// xUnit makes one TestServices for this class and shares it across its tests, so mails and
    /// rows pile up between tests.
    /// </summary>
    public class JobTests : IClassFixture<TestServices>
    {
        private readonly TestServices _services;

        public JobTests(TestServices services)
        {
            _services = services;
        }

        /// <summary>
        /// Redirects are not followed so tests can check the redirect response itself; a given user
        /// name is put into the client's session by requesting the index page with it.
        /// </summary>
        private HttpClient NewClient(string username = null)
        {
            var client = _services.Factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            if (username != null)
            {
                client.GetAsync("/?username=" + username).Result.EnsureSuccessStatusCode();
            }
            return client;
        }

        /// <summary>
        /// Any status but 200, a redirect included, fails the test before the body is read.
        /// </summary>
        private static async Task<string> Get(HttpClient client, string url)
        {
            var response = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return await response.Content.ReadAsStringAsync();
        }

        // The rows saved by the time the page answered.
        private static List<NetworkAnalysisModel> SavedRows(Func<NetworkAnalysisModel, bool> match)
        {
            using var context = new CollectDiagnosticContext();
            // AsEnumerable loads every row and filters in memory, so any C# delegate works as the
            // match.
            return context.NetworkAnalysis.AsEnumerable().Where(match).ToList();
        }

        /// <summary>
        /// Polls up to 50 times at 100 ms, about five seconds, so a mail still on its way can
        /// arrive, then parses the raw data with MimeKit.
        /// </summary>
        private static MimeMessage WaitForMail(TestServices services, string to)
        {
            for (int i = 0; i < 50; i++)
            {
                // The newest mail to the address wins, since earlier requests may have mailed it
                // too.
                var mail = services.Smtp.ReceivedEmail.LastOrDefault(m => m.ToAddresses.Any(a => a.Address == to));
                if (mail != null) return MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mail.Data)));
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException("No mail to " + to);
        }

        /// <summary>
        /// Writes report rows directly, with start, end and creation time all set to the given time
        /// and a URL built from the description, so URL filters can match it.
        /// </summary>
        private static void AddRows(string user, params (string description, string status, DateTime createdOn)[] rows)
        {
            using var context = new CollectDiagnosticContext();
            context.NetworkAnalysis.AddRange(rows.Select(r => new NetworkAnalysisModel
            {
                Description = r.description, Status = r.status, StartTime = r.createdOn, EndTime = r.createdOn, Duration = "0.1 sec",
                URL = "http://" + r.description + ".test/", ResponseMessage = "", GenericMessage = "", CreatedOn = r.createdOn, Userid = user, Product = "Sample Product"
            }));
            context.SaveChanges();
        }

        /// <summary>
        /// Returns the text of each table cell starting with the prefix, in page order, so row
        /// order can be compared.
        /// </summary>
        private static string[] Descriptions(string html, string prefix) =>
            Regex.Matches(html, "<td>(" + prefix + "[^<]*)</td>").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>
        /// The password is the first standalone six-digit number in the newest mail's text body.
        /// </summary>
        private string MailedOtp(string to) => Regex.Match(WaitForMail(_services, to).TextBody, @"\b\d{6}\b").Value;

        /// <summary>
        /// A fresh random address in the allowed domain cannot match any earlier mail; once the
        /// password is verified, the returned client's session opens the report pages.
        /// </summary>
        private async Task<HttpClient> VerifiedClient()
        {
            var client = NewClient();
            string address = Guid.NewGuid().ToString("N") + "@example.com";
            await Get(client, "/NavigateToReports?emailid=" + address);
            Assert.Equal("\"Success.\"", await Get(client, "/NavigateToReports?handler=OTPVerified&otp=" + MailedOtp(address)));
            return client;
        }

        [Fact]
        public async Task Index_ListsProductsAndShowsUser()
        {
            // Product and user arrive as plain query values.
            string html = await Get(NewClient(), "/?product=DOWN&username=alice");

            // DOWN was added by the fixture; the product from the query is preselected.
            Assert.Contains("<option value=\"DOWN\" selected=\"selected\">Down Product</option>", html);
            Assert.Contains("<option value=\"SAMPLE\">Sample Product</option>", html);
            Assert.Contains("User: alice", html);
            // Without testconn no connection test runs.
            Assert.DoesNotContain("Testing the connection", html);
        }

        [Fact]
        public async Task Index_EncryptedQueryReachesPageAndRunsAnalysis()
        {
            // The app's own key and IV make a query the middleware can decrypt.
            var configuration = _services.Factory.Services.GetRequiredService<IConfiguration>();
            using var aes = Aes.Create();
            aes.Key = Convert.FromHexString(configuration["QueryStringKey"]);
            // The same query text the page takes plainly, plus testconn=true.
            string q = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes("product=DOWN&username=bob&testconn=true"), Convert.FromHexString(configuration["QueryStringIV"])));
            // The request count taken before the call shows that the connection test reached the
            // fake API.
            int requests = _services.ApiRequests;

            // Escaping keeps the plus and equals signs of the Base64 text intact.
            string html = await Get(NewClient(), "/?q=" + Uri.EscapeDataString(q));

            Assert.Contains("User: bob", html);
            Assert.Contains("<option value=\"DOWN\" selected=\"selected\">", html);
            Assert.Contains("Testing the connection", html);
            // DOWN gets a 404, but the request is still counted.
            Assert.True(_services.ApiRequests > requests);

            // A q that does not decrypt leaves the plain query as it is.
            Assert.Contains("User: carol", await Get(NewClient(), "/?q=bm90IGVuY3J5cHRlZA%3D%3D&username=carol"));
        }

        [Fact]
        public async Task NetworkDiagnostic_ShowsAndSavesApiReport()
        {
            // The session user becomes the saved rows' Userid.
            string html = await Get(NewClient("grace"), "/NetworkDiagnostic?product=SAMPLE");

            // Besides the two checks of the fake API, the page shows and saves an Execution API
            // Details row.
            Assert.Contains("<td>Execution API Details</td>", html);
            Assert.Contains("<td>Gateway check</td>", html);
            Assert.Contains("<td>Mail relay check</td>", html);
            var rows = SavedRows(r => r.Userid == "grace");
            // Sorting the descriptions makes the check independent of save order.
            Assert.Equal(new[] { "Execution API Details", "Gateway check", "Mail relay check" }, rows.Select(r => r.Description).Order());
            // The product name, not the code, is saved.
            Assert.All(rows, r => Assert.Equal("Sample Product", r.Product));
        }

        [Fact]
        public async Task NetworkDiagnostic_ApiFailingShowsFailRow()
        {
            // The fake API's 404 makes NetworkAnalysis throw on EnsureSuccessStatusCode.
            string html = await Get(NewClient("henry"), "/NetworkDiagnostic?product=DOWN");

            // The failure shows as a Fail row, with a System.Net.Http cell and a later cell
            // mentioning 404.
            Assert.Matches("<td class=\"Fail\">Fail</td>[\\s\\S]*<td>System.Net.Http</td>\\s*<td>[^<]*404", html);
            var row = Assert.Single(SavedRows(r => r.Userid == "henry"));
            // Only the failed Execution API Details row is saved, with the product name.
            Assert.Equal(("Execution API Details", "Fail", "Down Product"), (row.Description, row.Status, row.Product));

            // An unknown product code shows the page without a report.
            Assert.Contains("No product has the code \"NOPE\".", await Get(NewClient("henry"), "/NetworkDiagnostic?product=NOPE"));
        }

        [Fact]
        public async Task SendMail_MailsProductContactWithReportsLink()
        {
            // Handler results come back JSON-encoded, hence the quotes.
            Assert.Equal("\"Email sent successfully.\"", await Get(NewClient("heidi"), "/NetworkDiagnostic?handler=SendMail&product=SAMPLE"));
            // The mail goes to the contact address of the seeded product.
            var mail = WaitForMail(_services, "support@example.com");
            // The subject template's four places hold the product name, CustomerName, Environment
            // and the session user.
            Assert.Equal("Network diagnostic of Sample Product - Sample Customer - Test - heidi", mail.Subject);
            // The reports link is built on the test server's host.
            Assert.Contains("http://localhost/NavigateToReports", mail.TextBody);

            // Without a user in the session the subject ends with the environment.
            _services.Smtp.ClearReceivedEmail();
            await Get(NewClient(), "/NetworkDiagnostic?handler=SendMail&product=SAMPLE");
            Assert.Equal("Network diagnostic of Sample Product - Sample Customer - Test", WaitForMail(_services, "support@example.com").Subject);
        }

        [Fact]
        public async Task SaveSpeedTestReport_SavesResult()
        {
            // Start and end are two seconds apart, so Duration is 2 sec; result success gives
            // Status Success, and any other value, as timeout here, gives Fail.
            var client = NewClient("ivy");
            const string handler = "/NetworkDiagnostic?handler=SaveSpeedTestReport&product=SAMPLE&speedTestReport=Downloaded%20700%20bytes&start=2026-01-01T10:00:00Z&end=2026-01-01T10:00:02Z&result=";

            Assert.Equal("\"successfully saved.\"", await Get(client, handler + "success"));
            await Get(client, handler + "timeout");

            var rows = SavedRows(r => r.Userid == "ivy").OrderBy(r => r.NetworkAnalysisId).ToList();
            Assert.Equal(new[] { "Success", "Fail" }, rows.Select(r => r.Status));
            // DateTime equality ignores Kind, so this 10:00 matches the UTC start however it was
            // stored.
            Assert.All(rows, r => Assert.Equal(("Internet Provider", "2 sec", "Downloaded 700 bytes", "Sample Product", new DateTime(2026, 1, 1, 10, 0, 0)),
                (r.Description, r.Duration, r.GenericMessage, r.Product, r.StartTime)));
        }

        [Fact]
        public async Task NavigateToReports_MailsOtpAndOTPVerifiedOpensReports()
        {
            var client = NewClient();
            // An unverified session is sent to NavigateToReports instead of the report page.
            var refused = await client.GetAsync("/PreviewNetworkAnalysis");
            Assert.Equal(HttpStatusCode.Redirect, refused.StatusCode);
            Assert.EndsWith("/NavigateToReports", refused.Headers.Location.ToString());

            // An address of another domain gets no password.
            Assert.Contains("id=\"mailForm\"", await Get(client, "/NavigateToReports?emailid=judy@example.org"));
            // No mail at all reached the other domain.
            Assert.DoesNotContain(_services.Smtp.ReceivedEmail, m => m.ToAddresses.Any(a => a.Address == "judy@example.org"));

            string html = await Get(client, "/NavigateToReports?emailid=judy@example.com");
            string otp = MailedOtp("judy@example.com");
            // The password reaches the user by mail and is not in the page.
            Assert.DoesNotContain(otp, html);
            // Without the mailed password, or with another, the session stays unverified.
            Assert.StartsWith("\"Error: ", await Get(client, "/NavigateToReports?handler=OTPVerified"));
            // The wrong value is chosen so it cannot equal the mailed one.
            Assert.StartsWith("\"Error: ", await Get(client, "/NavigateToReports?handler=OTPVerified&otp=" + (otp == "000000" ? "111111" : "000000")));
            // Failed attempts leave the report page redirecting.
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/PreviewNetworkAnalysis")).StatusCode);
            Assert.Equal("\"Success.\"", await Get(client, "/NavigateToReports?handler=OTPVerified&otp=" + otp));
            Assert.Contains("rows; this page shows", await Get(client, "/PreviewNetworkAnalysis"));
        }

        [Fact]
        public async Task PreviewNetworkAnalysis_CountsAndPagesMatchingRows()
        {
            // Twelve rows dated the 1st to the 12th of one month, page-01 oldest.
            AddRows("pager", Enumerable.Range(1, 12).Select(i => ("page-" + i.ToString("D2"), "Success", new DateTime(2022, 1, i))).ToArray());
            var client = await VerifiedClient();

            // Newest first with the PageSize setting of 10: page 1 holds page-12 down to page-03,
            // and page 2 skips those 10, leaving page-02 and page-01.
            string first = await Get(client, "/PreviewNetworkAnalysis?username=pager&product=SAMPLE");
            string second = await Get(client, "/PreviewNetworkAnalysis?username=pager&product=SAMPLE&curpage=2");

            // The count covers all 12 matches, not just the page.
            Assert.Contains("12 rows; this page shows 10.", first);
            Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => "page-" + i.ToString("D2")), Descriptions(first, "page-"));
            Assert.Equal(new[] { "page-02", "page-01" }, Descriptions(second, "page-"));
            // Pager links carry the filters and the current sort, createdon descending, with
            // ampersands HTML-encoded.
            Assert.Contains("<a href=\"/PreviewNetworkAnalysis?username=pager&amp;product=SAMPLE&amp;curpage=2&amp;sortBy=createdon&amp;sortOrder=desc\">2</a>", first);
        }

        [Fact]
        public async Task PreviewNetworkAnalysis_SortHeaderTogglesOrder()
        {
            // sort-a is newest, then sort-c, then sort-b, so newest-first differs from
            // alphabetical order.
            AddRows("sorter", ("sort-b", "Success", new DateTime(2022, 2, 1)), ("sort-c", "Fail", new DateTime(2022, 2, 2)), ("sort-a", "Success", new DateTime(2022, 2, 3)));
            var client = await VerifiedClient();
            const string url = "/PreviewNetworkAnalysis?username=sorter";

            Assert.Equal(new[] { "sort-a", "sort-c", "sort-b" }, Descriptions(await Get(client, url), "sort-"));
            // sortBy is matched without regard to case.
            Assert.Equal(new[] { "sort-a", "sort-b", "sort-c" }, Descriptions(await Get(client, url + "&sortBy=Description&sortOrder=asc"), "sort-"));
            // The header of the column already sorted flips its direction.
            string flipped = await Get(client, url + "&sortBy=description&prevSortBy=description&sortOrder=asc");
            // Asked for ascending on the column already sorted, the page sorts descending.
            Assert.Equal(new[] { "sort-c", "sort-b", "sort-a" }, Descriptions(flipped, "sort-"));
            // The header now carries desc, so the next click flips it back.
            Assert.Contains("sortBy=description&amp;prevSortBy=description&amp;sortOrder=desc\">Description</a>", flipped);
        }

        [Fact]
        public async Task PreviewNetworkAnalysis_FiltersByStatusTextAndDateRange()
        {
            // Rows at 23:59 on the 2nd and 00:30 on the 3rd test the day edges.
            AddRows("filter", ("filter-gateway", "Success", new DateTime(2022, 3, 1, 10, 0, 0)), ("filter-relay", "Fail", new DateTime(2022, 3, 2, 23, 59, 0)),
                ("filter-late", "Success", new DateTime(2022, 3, 3, 0, 30, 0)));
            var client = await VerifiedClient();
            const string url = "/PreviewNetworkAnalysis?username=filter";

            // status keeps only rows with that status.
            Assert.Equal(new[] { "filter-relay" }, Descriptions(await Get(client, url + "&status=Fail"), "filter-"));
            // description and url match as case-insensitive substrings, so GATE and GATEWAY.TEST
            // both find filter-gateway only.
            Assert.Equal(new[] { "filter-gateway" }, Descriptions(await Get(client, url + "&description=GATE&url=GATEWAY.TEST"), "filter-"));
            // toDate covers its whole day.
            Assert.Equal(new[] { "filter-relay", "filter-gateway" }, Descriptions(await Get(client, url + "&fromDate=01-Mar-2022&toDate=02-Mar-2022"), "filter-"));
            // fromDate alone keeps rows from the start of that day onward.
            Assert.Equal(new[] { "filter-late" }, Descriptions(await Get(client, url + "&fromDate=03-Mar-2022"), "filter-"));
        }

        [Fact]
        public async Task PreviewNetworkDiagnostic_FiltersByProductNameStatusAndDates()
        {
            // Rows on the 1st, 2nd and 5th of one month.
            AddRows("diag", ("diag-one", "Success", new DateTime(2023, 4, 1)), ("diag-two", "Fail", new DateTime(2023, 4, 2)), ("diag-three", "Success", new DateTime(2023, 4, 5)));
            // This page needs no verified session, so a plain client is enough.
            var client = NewClient();

            // This page filters by product name, with the space escaped.
            string html = await Get(client, "/PreviewNetworkDiagnostic?username=diag&product=Sample%20Product");
            Assert.Contains("<option value=\"Sample Product\" selected=\"selected\">Sample Product</option>", html);
            Assert.Equal(new[] { "diag-three", "diag-two", "diag-one" }, Descriptions(html, "diag-"));
            // status Success with ascending creation date leaves diag-one then diag-three.
            Assert.Equal(new[] { "diag-one", "diag-three" }, Descriptions(await Get(client, "/PreviewNetworkDiagnostic?username=diag&status=Success&sortBy=createdon&sortOrder=asc"), "diag-"));
            // Both dates are whole calendar days.
            Assert.Equal(new[] { "diag-three", "diag-two" }, Descriptions(await Get(client, "/PreviewNetworkDiagnostic?username=diag&fromDate=2023-04-02&toDate=2023-04-05"), "diag-"));
        }

        [Fact]
        public async Task PurgeData_MovesDateRangeToArchive()
        {
            // purge-second at 23:00 on the 2nd lies inside a range ending that day; purge-kept on
            // the 4th lies outside.
            AddRows("purger", ("purge-first", "Success", new DateTime(2021, 5, 1, 0, 0, 0)), ("purge-second", "Fail", new DateTime(2021, 5, 2, 23, 0, 0)), ("purge-kept", "Success", new DateTime(2021, 5, 4)));
            int[] ids;
            using (var context = new CollectDiagnosticContext())
            {
                // Ids read before the purge let the archive be checked for keeping them.
                ids = context.NetworkAnalysis.Where(r => r.Userid == "purger" && r.Description != "purge-kept").Select(r => r.NetworkAnalysisId).Order().ToArray();
            }
            // A session without the one-time password purges nothing.
            Assert.StartsWith("\"Error : ", await Get(NewClient(), "/PurgeData?handler=PurgeData&DateRange=01-May-2021%20-%2002-May-2021"));
            // The refused purge left all three rows.
            Assert.Equal(3, SavedRows(r => r.Userid == "purger").Count);
            var client = await VerifiedClient();
            // The purge page states the dd-MMM-yyyy date format.
            Assert.Contains("Dates as dd-MMM-yyyy", await Get(client, "/PurgeData"));

            // DateRange is two dd-MMM-yyyy dates joined by a spaced hyphen, URL-escaped.
            Assert.Equal("\"Data deleted successfully.\"", await Get(client, "/PurgeData?handler=PurgeData&DateRange=01-May-2021%20-%2002-May-2021"));

            using (var context = new CollectDiagnosticContext())
            {
                // Only the row outside the range is left.
                Assert.Equal(new[] { "purge-kept" }, context.NetworkAnalysis.Where(r => r.Userid == "purger").Select(r => r.Description));
                var archived = context.NetworkAnalysisArchive.Where(r => r.Userid == "purger").OrderBy(r => r.NetworkAnalysisId).ToList();
                Assert.Equal(new[] { "purge-first", "purge-second" }, archived.Select(r => r.Description));
                // Archived rows keep their original ids, as the archive key is not
                // database-generated.
                Assert.Equal(ids, archived.Select(r => r.NetworkAnalysisId));
            }
            // A second purge of the same range finds nothing left.
            Assert.Equal("\"No data available for selected date range.\"", await Get(client, "/PurgeData?handler=PurgeData&DateRange=01-May-2021%20-%2002-May-2021"));
            // A single date instead of a range is an error.
            Assert.StartsWith("\"Error : ", await Get(client, "/PurgeData?handler=PurgeData&DateRange=2021-05-01"));
        }
    }
}

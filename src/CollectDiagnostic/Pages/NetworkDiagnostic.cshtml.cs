/*
 * Runs and records a network diagnostic for one product. OnGet looks the product up by AppCode,
 * calls the external analysis, turns the outcome into a dictionary of report rows keyed by
 * description, saves those rows and stores a text version in session. The steps must run in that
 * order: GetNetworkAnalysis sets _apiStartTime and the session keys that GetAPIDetails reads, and
 * SaveDetails walks the dictionary that GetAPIDetails fills. Two further handlers answer client
 * calls with JSON text: one mails the product's contact a link to the reports page, and the other
 * saves a client-side speed test as one more row.
 */
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;

namespace CollectDiagnostic.Pages
{
    public class NetworkDiagnosticModel : PageModel
    {
        private GenericRepository<Product> _repoProduct;
        private GenericRepository<NetworkAnalysisModel> _repoNetworkAnalysis;
        /// <summary>
        /// Keyed by each report's Description. Dictionary.Add throws ArgumentException when two
        /// rows share a key, so duplicate descriptions in the analysis response fail the request.
        /// </summary>
        public Dictionary<string, eToolsReportModel> NetworkAnalysis { get; set; }
        /// <summary>
        /// Set when GetNetworkAnalysis starts and read by GetAPIDetails as the start of the timed
        /// call, so the measured time also covers the session writes that follow the call.
        /// </summary>
        private DateTime _apiStartTime;

        AppCacheManager _appConfig;
        private readonly IDistributedCache _distributedCache;
        public NetworkDiagnosticModel(IDistributedCache cache)
        {
            _distributedCache = cache;
            _appConfig = new AppCacheManager(_distributedCache);
        }
        /// <summary>
        /// Fetching all NetworkAnalysis details if session is assigned.
        /// </summary>
        /// <param name="product"></param>
        /// <returns>View with reports</returns>
        public void OnGet(string product)
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            ViewData["DirectoryPath"] = Directory.GetCurrentDirectory();
            ViewData["Username"] = HttpContext.Session.GetString("cd_username");

            ViewData["Product"] = product ?? string.Empty;
           
           NetworkAnalysis = new Dictionary<string, eToolsReportModel>();
            _repoProduct = new GenericRepository<Product>();

            Product prod = _repoProduct.GetAll().Where(a => a.AppCode == product).FirstOrDefault();
            // An unknown or missing product code leaves the dictionary empty and skips the
            // analysis, the saving and the mail-address view data.
            if (prod == null)
            {
                return;
            }

            // The AppCode is used for the external call, but the ProductName is used for the saved
            // rows.
            GetNetworkAnalysis(prod.AppCode);
            GetAPIDetails();
            SaveDetails(prod.ProductName);
            ViewData["productEmailId"] = prod.MailId;
            ViewData["NetworkAnalysis"] = JsonConvert.SerializeObject(NetworkAnalysis);
        }

        /// <summary>
        /// Sending the mail to product member
        /// </summary>
        /// <param name="product"></param>
        /// <returns>to view returning sucessfully email sent status</returns>
        public IActionResult OnGetSendMail(string product)
        {
            try
            {
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["DirectoryPath"] = Directory.GetCurrentDirectory();
                ViewData["Username"] = HttpContext.Session.GetString("cd_username");

                ViewData["Product"] = product ?? string.Empty;
                _repoProduct = new GenericRepository<Product>();

                // If no product matches, prod is null and the dereference below throws; the catch
                // turns that into an error message in the JSON reply.
                Product prod = _repoProduct.GetAll().Where(a => a.AppCode == product).FirstOrDefault();
                string MailBody = _appConfig.GetAppSettingsByKey("eNetworkAnalysisBody").ConfigValue;

                string mailId = prod.MailId;
                MailBody = MailBody.Replace("{0}", prod.ProductName);

                // {1} becomes an absolute link to the NavigateToReports page under this host and
                // virtual directory, where the password gate sits.
                MailBody = MailBody.Replace("{1}", HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/" + GetConnectionString.GetVDPath() + "NavigateToReports");


                string Mailsubject = _appConfig.GetAppSettingsByKey("eNetworkAnalysisSubject").ConfigValue;
                Mailsubject = Mailsubject.Replace("{0}", prod.ProductName);

                Mailsubject = Mailsubject.Replace("{1}", _appConfig.GetAppSettingsByKey("CustomerName").ConfigValue);

                Mailsubject = Mailsubject.Replace("{2}", _appConfig.GetAppSettingsByKey("Environment").ConfigValue);

                // With a username, {3} is replaced by it. Without one, {3} is removed and trailing
                // spaces and hyphens are trimmed, so a subject like A - B - C - {3} becomes A - B
                // - C.
                Mailsubject = HttpContext.Session.GetString("cd_username") != null && HttpContext.Session.GetString("cd_username") != string.Empty ? Mailsubject.Replace("{3}", HttpContext.Session.GetString("cd_username")) : Mailsubject.Replace("{3}", string.Empty).TrimEnd(' ', '-');



                //Send For single mailid
                Common.Email email = new Common.Email();
                // SMTP settings are read on each call. A non-numeric SMTPPort makes
                // Convert.ToInt32 throw, which is reported through the catch.
                email.SendEmail(_appConfig.GetAppSettingsByKey("SMTPServer").ConfigValue,
                  Convert.ToInt32(_appConfig.GetAppSettingsByKey("SMTPPort").ConfigValue),
                  _appConfig.GetAppSettingsByKey("SMTPUserName").ConfigValue,
                  _appConfig.GetAppSettingsByKey("SMTPPassword").ConfigValue,
                  _appConfig.GetAppSettingsByKey("SMTPUserName").ConfigValue, mailId, Mailsubject,
                  MailBody);


                //print successful result
                return new JsonResult("Email sent successfully.");
            }
            catch (Exception ex)
            {
                return new JsonResult("Error sending email: " + ex.Message);
            }
        }

        /// <summary>
        /// Saving the speed test report of the client to Database.
        /// </summary>
        /// <param name="result, speedTestReport,start,end"></param>
        /// <returns>saved status</returns>
        public IActionResult OnGetSaveSpeedTestReport(string product,string result, string speedTestReport, DateTime start, DateTime end)
        {
            try
            {
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["DirectoryPath"] = Directory.GetCurrentDirectory();
                ViewData["Username"] = HttpContext.Session.GetString("cd_username");

                ViewData["Product"] = product ?? string.Empty;
                _repoProduct = new GenericRepository<Product>();

                Product prod = _repoProduct.GetAll().Where(a => a.AppCode == product).FirstOrDefault();

                _repoNetworkAnalysis = new GenericRepository<NetworkAnalysisModel>();
                NetworkAnalysisModel networkAnalysisReport = new NetworkAnalysisModel();

                networkAnalysisReport.Description = "Internet Provider";
                // Only the exact lowercase text success counts as Success; any other value is
                // stored as Fail. A null result throws and is reported as an error.
                networkAnalysisReport.Status = result.Equals("success") ? "Success" : "Fail";
                networkAnalysisReport.StartTime = start;
                networkAnalysisReport.EndTime = end;
                // Duration is the elapsed milliseconds divided by 1000, written as float text; for
                // example, a start and end 2500 ms apart give 2.5 sec.
                networkAnalysisReport.Duration = ((float)networkAnalysisReport.EndTime.Subtract(networkAnalysisReport.StartTime).TotalMilliseconds / 1000).ToString() + " sec";
                networkAnalysisReport.URL = string.Empty;
                networkAnalysisReport.ResponseMessage = string.Empty;
                networkAnalysisReport.GenericMessage = speedTestReport;
                networkAnalysisReport.CreatedOn = DateTime.UtcNow;
                networkAnalysisReport.Userid = HttpContext.Session.GetString("cd_username") ?? string.Empty;
                // A product code that matches nothing makes prod null, so this line throws before
                // anything is inserted.
                networkAnalysisReport.Product = prod.ProductName;


                _repoNetworkAnalysis.Insert(networkAnalysisReport);

                return new JsonResult("successfully saved.");
            }
            catch (Exception ex)
            {
                return new JsonResult("Error : " + ex.Message);
            }
        }
        /// <summary>
        /// Calls the external analysis and records the outcome in session instead of returning
        /// data. On success, Network_Analysis holds the raw response and Network_Analysis_Error is
        /// empty; on failure only the error key changes. Only the exception's message and source
        /// are kept, which is all that GetAPIDetails reads back.
        /// </summary>
        public bool GetNetworkAnalysis(string product)
        {
            bool Success = false;
            _apiStartTime = DateTime.UtcNow;

            try
            {
                Common.NetworkAnalysis Networkanalysis = new Common.NetworkAnalysis();
                string response = Networkanalysis.GetNetworkAnalysisReport(product);
                HttpContext.Session.Remove("Network_Analysis_Error");
                HttpContext.Session.SetString("Network_Analysis_Error", string.Empty);

                HttpContext.Session.Remove("Network_Analysis");
                HttpContext.Session.SetString("Network_Analysis", response);


                Success = true;
            }
            catch (Exception ex)
            {
                HttpContext.Session.Remove("Network_Analysis_Error");
                HttpContext.Session.SetString("Network_Analysis_Error", JsonConvert.SerializeObject(new Exception(ex.Message) { Source = ex.Source }));
                Success = false;
            }
            return Success;
        }

        public void GetAPIDetails()
        {
            eToolsReportModel reportData = new eToolsReportModel();
            reportData.Description = "Execution API Details";
            DateTime startTime = _apiStartTime;

            // An empty error key is the success marker written by GetNetworkAnalysis. A missing
            // key reads as null, not empty, and would take the error branch.
            if (HttpContext.Session.GetString("Network_Analysis_Error") == string.Empty)
            {
                string response = HttpContext.Session.GetString("Network_Analysis");

                // A missing Network_Analysis entry yields a single Fail row and no analysis rows.
                if (response != null)
                {
                    reportData.StartTime = startTime;
                    reportData.EndTime = DateTime.UtcNow;
                    reportData.Duration = ((float)(DateTime.UtcNow.Subtract(startTime).TotalMilliseconds) / 1000).ToString() + " sec";
                    reportData.Status = "Success";
                    reportData.ResponseMessage = "";
                    reportData.URL = GetConnectionString.GeteToolsAPI() + GetConnectionString.GeteToolsEndpoint();

                    // The response is read as a JSON array of report objects. Each object becomes
                    // a row keyed by its Description, alongside the API timing row.
                    NetworkAnalysis.Add(reportData.Description, reportData);
                    var reports = JsonConvert.DeserializeObject<List<eToolsReportModel>>(response);

                    foreach (var item in reports)
                    {
                        NetworkAnalysis.Add(item.Description, item);
                    }
                }
                else
                {
                    reportData.StartTime = startTime;
                    reportData.EndTime = DateTime.UtcNow;
                    reportData.Duration = ((float)(DateTime.UtcNow.Subtract(startTime).TotalMilliseconds) / 1000).ToString() + " sec";
                    reportData.Status = "Fail";
                    reportData.ResponseMessage = "";


                    NetworkAnalysis.Add(reportData.Description, reportData);
                    return;
                }

            }

            else
            {
                // The error branch rebuilds the exception from session. It shows the exception's
                // Source as the response message and its Message as the generic message.
                Exception ex = JsonConvert.DeserializeObject<Exception>(HttpContext.Session.GetString("Network_Analysis_Error"));

                reportData.StartTime = startTime;
                reportData.EndTime = DateTime.UtcNow;
                reportData.Duration = ((float)(DateTime.UtcNow.Subtract(startTime).TotalMilliseconds) / 1000).ToString() + " sec";
                reportData.Status = "Fail";
                reportData.ResponseMessage = ex.Source ?? string.Empty;
                reportData.GenericMessage = ex.Message;


                NetworkAnalysis.Add(reportData.Description, reportData);

            }


        }

        /// <summary>
        /// Saving all NetworkAnalysis reports to Database and session variable to send a report to mail
        /// </summary>
        /// <param name="product"></param>
        /// <returns>if success</returns>
        public void SaveDetails(string product)
        {
            List<NetworkAnalysisModel> networkAnalysisReports = new List<NetworkAnalysisModel>();

            _repoNetworkAnalysis = new GenericRepository<NetworkAnalysisModel>();

            string networkAnalysisReport = string.Empty;
            foreach (KeyValuePair<string, eToolsReportModel> item in NetworkAnalysis)
            {
                // Each dictionary row becomes a database row tagged with the session username
                // (empty if none) and the product name passed in. A missing duration is saved as
                // 0.00 sec.
                networkAnalysisReports.Add(new NetworkAnalysisModel
                {
                    Description = item.Value.Description,
                    Status = item.Value.Status,
                    StartTime = item.Value.StartTime,
                    EndTime = item.Value.EndTime,
                    Duration = item.Value.Duration ?? "0.00 sec",
                    URL = item.Value.URL,
                    ResponseMessage = item.Value.ResponseMessage,
                    GenericMessage = item.Value.GenericMessage,
                    CreatedOn = DateTime.UtcNow,
                    Userid = HttpContext.Session.GetString("cd_username") ?? string.Empty,
                    Product = product
                });

                networkAnalysisReport += " \n********************************************************\n ";

                networkAnalysisReport += item.Key + "\n ";
                // The text version strips quotes and braces from each row's JSON and turns commas
                // into line breaks. A row serialized as {"Status":"Fail","URL":""} therefore reads
                // Status:Fail, then URL: on the next line; commas inside values are split as well.
                networkAnalysisReport += JsonConvert.SerializeObject(item.Value).Replace("\"", "").Replace("{", "").Replace("}", "").Replace(",", " \n ");
            }
            // The session text is written before the insert, so it is present even if InsertRange
            // throws.
            HttpContext.Session.SetString("NetworkAnalysisReport", networkAnalysisReport);
            _repoNetworkAnalysis.InsertRange(networkAnalysisReports);
        }

    }
}

/*
 * Moves network analysis records in a chosen date range into an archive table and then deletes
 * them from the live table. Date format, time format and minimum year come from an AppCacheManager
 * built over the injected distributed cache. The purge handler runs only when the session flag
 * "otpVerifySuccess" is "true", and returns every outcome, errors included, as a JSON string.
 */
using CollectDiagnostic.Common;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Caching.Distributed;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CollectDiagnostic.Pages
{
    public class PurgeDataModel : PageModel
    {
        private AppCacheManager _appConfig;
        private readonly IDistributedCache _distributedCache;
        private GenericRepository<NetworkAnalysisModel> _repoNetworkAnalysis;
        private GenericRepository<NetworkAnalysisArchiveModel> _repoNetworkAnalysisArchive;

        public PurgeDataModel(IDistributedCache cache)
        {
            _distributedCache = cache;
            // All configuration reads in this page go through this cache-backed manager.
            _appConfig = new AppCacheManager(_distributedCache);
        }
        public void OnGet()
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            ViewData["dateFormat"] = _appConfig.GetAppSettingsByKey("DateFormat").ConfigValue;
            ViewData["timeFormat"] = _appConfig.GetAppSettingsByKey("TimeFormat").ConfigValue;
            ViewData["MinYear"] = _appConfig.GetAppSettingsByKey("MinYear").ConfigValue;
        }
        /// <summary>
        /// Parses DateRange, converts both ends to UTC, copies matching records to the archive,
        /// then deletes the originals.
        /// </summary>
        public IActionResult OnGetPurgeData(string DateRange)
        {
            try
            {
                // Without the verified session flag, the handler returns an error message and
                // touches no data.
                if (HttpContext.Session.GetString("otpVerifySuccess") != "true")
                {
                    return new JsonResult("Error : verify your mail address on NavigateToReports first.");
                }
                string _SystemDateFormat = _appConfig.GetAppSettingsByKey("DateFormat").ConfigValue;
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["dateFormat"] = _SystemDateFormat;
                ViewData["timeFormat"] = _appConfig.GetAppSettingsByKey("TimeFormat").ConfigValue;
                ViewData["MinYear"] = _appConfig.GetAppSettingsByKey("MinYear").ConfigValue;

                // DateRange must hold two dates in the configured format with a three-character
                // separator between them. With a ten-character format, the first date is
                // characters 0 to 9 and the second starts at index 13. A shorter string or a
                // mismatched format throws, and the catch below turns that into an error message.
                DateTime fromDate = UserTimezone.GetUtcTime(DateTime.ParseExact(DateRange.Substring(0, _SystemDateFormat.Length), _SystemDateFormat, null), TimeZoneInfo.Local.Id);
                // One day is added before the UTC conversion, and the upper bound is exclusive, so
                // the last selected day is purged in full.
                DateTime toDate = UserTimezone.GetUtcTime(DateTime.ParseExact(DateRange.Substring(_SystemDateFormat.Length + 3, _SystemDateFormat.Length), _SystemDateFormat, null).AddDays(1), TimeZoneInfo.Local.Id);

                var predicate = PredicateBuilder.True<NetworkAnalysisModel>();
                predicate = predicate.And(d => d.CreatedOn >= fromDate);
                predicate = predicate.And(d => d.CreatedOn < toDate);

                _repoNetworkAnalysis = new GenericRepository<NetworkAnalysisModel>();
                // Loads every matching record into memory, because the same list is used for both
                // the archive copy and the delete.
                List<NetworkAnalysisModel> logs = _repoNetworkAnalysis.GetWithFilter(predicate).ToList();
                if (logs.Count > 0)
                {
                    _repoNetworkAnalysisArchive = new GenericRepository<NetworkAnalysisArchiveModel>();
                    // Archive rows are inserted before the delete, so if the insert throws, the
                    // delete is never reached and the live records stay in place.
                    _repoNetworkAnalysisArchive.InsertRange(logs.Select(a => new NetworkAnalysisArchiveModel()
                    {
                        NetworkAnalysisId = a.NetworkAnalysisId,
                        Description = a.Description,
                        Status = a.Status,
                        StartTime = a.StartTime,
                        EndTime = a.EndTime,
                        Duration = a.Duration,
                        ResponseMessage = a.ResponseMessage,
                        GenericMessage = a.GenericMessage,
                        URL = a.URL,
                        CreatedOn = a.CreatedOn,
                        Userid = a.Userid,
                        Product = a.Product
                    }).ToList());
                    _repoNetworkAnalysis.DeleteRange(logs);
                    return new JsonResult("Data deleted successfully.");
                }
                else
                {
                    return new JsonResult("No data available for selected date range.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including parsing and repository errors, is returned as a JSON
                // message that starts with "Error : ".
                return new JsonResult("Error : " + ex.Message);
            }
        }



    }
}

/*
 * Serves a page that lists network analysis log records with filtering, sorting and paging, and
 * passes everything to the view through ViewData, mostly as JSON strings. OnGet drives the flow.
 * It turns the product app code into a product name, reads the page size and formats from
 * AppCacheManager over the distributed cache, and builds the dropdown lists. It then resolves the
 * sort, queries the repository and records the paging numbers. PageSize is instance state set in
 * OnGet and read by GetNetworkLogs, so OnGet must set it before that query. Date filters are
 * converted to UTC for the query, and returned rows are converted back to the server's local time.
 */
using CollectDiagnostic.Common;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;

namespace CollectDiagnostic.Pages
{
    public class PreviewNetworkAnalysisModel : PageModel
    {       
        /// <summary>
        /// Repositories are created inside the methods that use them rather than injected, so these
        /// fields only hold the latest instance.
        /// </summary>
        GenericRepository<NetworkAnalysisModel> _repoNetworkAnalysis;
        GenericRepository<Product> _repoProduct;
        AppCacheManager _appConfig;
        /// <summary>
        /// Set from the "PageSize" setting in OnGet, then passed to the repository as the page
        /// length and echoed to the view.
        /// </summary>
        public int PageSize { get; set; }
        /// <summary>
        /// Overwritten with the "DateFormat" setting in GetNetworkLogs before fromDate and toDate
        /// are parsed, so this initial value is replaced whenever those filters are used.
        /// </summary>
        public string curFormat = "dd-MMM-yyyy";
        private readonly IDistributedCache _distributedCache;

        public PreviewNetworkAnalysisModel(IDistributedCache cache)
        {
            _distributedCache = cache;
            // Every setting lookup on this page goes through this manager, which is built over the
            // injected distributed cache.
            _appConfig = new AppCacheManager(_distributedCache);
        }
        /// <summary>
        /// Parameters bind from the query string; a missing curpage arrives as 0 and is treated as
        /// page 1 below.
        /// </summary>
        public void OnGet(int curpage, string username, string product, string status, string fromDate, string toDate, string description, string url, string resmessage, string genmessage, string sortBy, string prevSortBy, string sortOrder)
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString()+"/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            #region

            // The product arrives as an AppCode and is replaced by its ProductName. If no product
            // matches, FirstOrDefault gives null, and GetNetworkLogs then applies no product
            // filter. This must run before BasicSetup, which matches the selected option by name.
            if (!string.IsNullOrEmpty(product))
            {
                _repoProduct = new GenericRepository<Product>();
                product = _repoProduct.GetAll().Where(a => a.AppCode == product).Select(a => a.ProductName).FirstOrDefault();
            }
            // Convert.ToInt32 gives 0 for a null setting value and throws FormatException for
            // non-numeric text.
            PageSize = Convert.ToInt32(_appConfig.GetAppSettingsByKey("PageSize").ConfigValue);
            ViewData["dateFormat"] = _appConfig.GetAppSettingsByKey("DateFormat").ConfigValue;
            ViewData["timeFormat"] = _appConfig.GetAppSettingsByKey("TimeFormat").ConfigValue;
            ViewData["MinYear"] = _appConfig.GetAppSettingsByKey("MinYear").ConfigValue;
            BasicSetup(product, status);
            // The sort is resolved before the query because GetNetworkLogs orders by the returned
            // expression.
            var sortEx = SortLogic(sortBy, prevSortBy, sortOrder);
            curpage = curpage == 0 ? 1 : curpage;
            var count = GetNetworkLogs(curpage, username, product, status, fromDate, toDate, description, url, resmessage, genmessage, sortEx);
            ApplyPagination(curpage, count);
            #endregion

        }
        /// <summary>
        /// Implements click-to-toggle sorting. When the clicked column equals the previous one, the
        /// passed order flips, so "status"/"status"/"asc" becomes "desc"; a different column keeps
        /// the passed order. With no sortBy the default is createdon desc, but if prevSortBy is
        /// also "createdon" the toggle turns that into asc.
        /// </summary>
        public SortExpression<NetworkAnalysisModel> SortLogic(string sortBy, string prevSortBy, string sortOrder)
        {

            if (string.IsNullOrEmpty(sortBy))
            {
                sortBy = "createdon";
                sortOrder = "desc";
            }
            if (!string.IsNullOrEmpty(prevSortBy))
            {
                if (prevSortBy == sortBy)
                {
                    sortOrder = sortOrder == "desc" ? "asc" : "desc";
                }
            }
            // The resolved values are echoed so the view can send them back as sortOrder and
            // prevSortBy on the next header click.
            ViewData["sortOrder"] = sortOrder;
            ViewData["sortBy"] = sortBy;
            ViewData["prevSortBy"] = prevSortBy ?? string.Empty;
            // Fallback is newest id first; it stays in effect when sortBy matches none of the
            // named columns.
            SortExpression<NetworkAnalysisModel> sortEx = new(p => p.NetworkAnalysisId, ListSortDirection.Descending);
            switch (sortBy)
            {
                case null:
                    sortEx = new SortExpression<NetworkAnalysisModel>(p => p.NetworkAnalysisId, ListSortDirection.Descending);
                    break;
                // Column names match case-insensitively, but sortOrder is compared exactly with
                // "desc", so null, "DESC" or any other text sorts ascending.
                case var o when o.ToLower() == "createdon":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.CreatedOn, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.CreatedOn, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "description":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Description, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Description, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "status":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Status, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Status, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "starttime":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.StartTime, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.StartTime, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "endtime":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.EndTime, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.EndTime, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "duration":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Duration, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Duration, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "responsemessage":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.ResponseMessage, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.ResponseMessage, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "genericmessage":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.GenericMessage, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.GenericMessage, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "url":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.URL, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.URL, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "userid":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Userid, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Userid, ListSortDirection.Ascending); }
                    break;
                case var o when o.ToLower() == "product":
                    if (sortOrder == "desc")
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Product, ListSortDirection.Descending); }
                    else
                    { sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Product, ListSortDirection.Ascending); }
                    break;


            }
            return sortEx;
        }

        /// <summary>
        /// Builds the product and status dropdowns as JSON lists, each headed by a "Select" option
        /// with an empty value that is selected when nothing was chosen.
        /// </summary>
        public void BasicSetup(string selproduct, string selstatus)
        {
            #region

            var products = new List<SelectListItem>();
            products.Add(new SelectListItem { Text = "Select", Value = "", Selected = string.IsNullOrEmpty(selproduct) });
            _repoProduct = new GenericRepository<Product>();
            // Only active products are offered; the option value is the AppCode and the text is
            // the ProductName. The option is marked selected by comparing names, since OnGet
            // already converted the code to a name.
            products.AddRange(_repoProduct.GetAll().Where(a => a.IsActive == true).Select(e => new SelectListItem
            {
                Value = e.AppCode,
                Text = e.ProductName,
                Selected = e.ProductName.Equals(selproduct)

            }).ToList());
            ViewData["productList"] = JsonConvert.SerializeObject(products);

            var statuses = new List<SelectListItem>();
            statuses.Add(new SelectListItem { Text = "Select", Value = "", Selected = string.IsNullOrEmpty(selstatus) });
            // Status options are fixed, and selection ignores case, so "SUCCESS" still marks
            // Success.
            statuses.Add(new SelectListItem { Text = "Success", Value = "Success", Selected = (!string.IsNullOrEmpty(selstatus) && selstatus.ToLower().Equals("success")) });
            statuses.Add(new SelectListItem { Text = "Fail", Value = "Fail", Selected = (!string.IsNullOrEmpty(selstatus) && selstatus.ToLower().Equals("fail")) });
            ViewData["statuslist"] = JsonConvert.SerializeObject(statuses);
            #endregion
        }
        /// <summary>
        /// Starts from an always-true predicate and ANDs in one condition per non-empty filter, so
        /// with no filters every record matches. It returns the total match count, not the page
        /// size.
        /// </summary>
        public int GetNetworkLogs(int page, string username, string product, string status, string fromDate, string toDate, string description, string url, string resmessage, string genmessage, SortExpression<NetworkAnalysisModel> sortEx)
        {
            #region
            curFormat = _appConfig.GetAppSettingsByKey("DateFormat").ConfigValue;
            Expression<Func<NetworkAnalysisModel, bool>> predicate = PredicateBuilder.True<NetworkAnalysisModel>();
            if (!string.IsNullOrEmpty(username))
            {
                // User, product and status require exact equality, while the text filters below
                // match case-insensitive substrings.
                predicate = predicate.And(d => (d.Userid == username));
            }
            if (!string.IsNullOrEmpty(product))
            {
                predicate = predicate.And(d => (d.Product == product));
            }

            if (!string.IsNullOrEmpty(status))
            {
                predicate = predicate.And(d => (d.Status == status));
            }
            if (!string.IsNullOrEmpty(description))
            {
                predicate = predicate.And(d => (d.Description.ToLower().Contains(description.ToLower())));
            }
            if (!string.IsNullOrEmpty(url))
            {
                predicate = predicate.And(d => (d.URL.ToLower().Contains(url.ToLower())));
            }
            if (!string.IsNullOrEmpty(genmessage))
            {
                predicate = predicate.And(d => (d.GenericMessage.ToLower().Contains(genmessage.ToLower())));
            }
            if (!string.IsNullOrEmpty(resmessage))
            {
                predicate = predicate.And(d => (d.ResponseMessage.ToLower().Contains(resmessage.ToLower())));
            }

            if (!string.IsNullOrEmpty(fromDate))
            {
                // ParseExact requires fromDate to match the DateFormat setting exactly and throws
                // otherwise. The date is read as local midnight and converted to UTC, making it an
                // inclusive lower bound.
                predicate = predicate.And(d => (d.CreatedOn >= UserTimezone.GetUtcTime(DateTime.ParseExact(fromDate, curFormat, null), TimeZoneInfo.Local.Id)));
            }
            if (!string.IsNullOrEmpty(toDate))
            {
                // The end bound is the day after toDate, so a range of 01-Jan to 01-Jan covers the
                // whole of that day, and no more.
                predicate = predicate.And(d => (d.CreatedOn < UserTimezone.GetUtcTime(DateTime.ParseExact(toDate, curFormat, null).AddDays(1), TimeZoneInfo.Local.Id)));
            }
            _repoNetworkAnalysis = new GenericRepository<NetworkAnalysisModel>();
            // Get returns only the requested page, while count receives the number of rows
            // matching the predicate across all pages.
            var modelData = _repoNetworkAnalysis.Get(sortEx, out int count, predicate, page, PageSize).ToList();
            // Times are converted to local time only after the query, so the filtering above
            // compares UTC values. This must happen before serialization so the view receives
            // local times.
            modelData.ForEach(a =>
            {
                a.StartTime = UserTimezone.GetLocalDateTime(a.StartTime, TimeZoneInfo.Local.Id);
                a.EndTime = UserTimezone.GetLocalDateTime(a.EndTime, TimeZoneInfo.Local.Id);
                a.CreatedOn = UserTimezone.GetLocalDateTime(a.CreatedOn, TimeZoneInfo.Local.Id);
            });
            ViewData["NetworkAnalysis"] = JsonConvert.SerializeObject(modelData);
            // Filter inputs are echoed back, with null replaced by empty, so the view can refill
            // its search fields.
            ViewData["username"] = username ?? string.Empty;
            ViewData["fromdate"] = fromDate ?? string.Empty;
            ViewData["todate"] = toDate ?? string.Empty;
            ViewData["url"] = url ?? string.Empty;
            ViewData["resmessage"] = resmessage ?? string.Empty;
            ViewData["genmessage"] = genmessage ?? string.Empty;
            ViewData["description"] = description ?? string.Empty;
            // Filled only when fromDate is set; an empty toDate then yields text ending in " - ".
            ViewData["createdOnRange"] = string.IsNullOrEmpty(fromDate) ? string.Empty : fromDate + " - " + toDate;
            // Rows actually on this page, which can be fewer than PageSize on the last page.
            ViewData["ActualRecordPerPage"] = modelData.Count;
            #endregion
            return count;
        }

        /// <summary>
        /// Gives the view the page number, total match count and page length. For example, 45
        /// matches at PageSize 20 span three pages, with 5 rows on the last.
        /// </summary>
        public void ApplyPagination(int page, int totalcount)
        {
            #region
            ViewData["CurrentPage"] = page;
            ViewData["TotalCount"] = totalcount;
            ViewData["PageSize"] = PageSize;
            #endregion
        }
    }
}

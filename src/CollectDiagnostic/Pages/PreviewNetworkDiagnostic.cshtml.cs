/*
 * Serves a paged, filterable and sortable list of network analysis records. OnGet fixes PageSize
 * at 10, builds the product and status drop-down lists, and resolves the sort column and
 * direction. It then queries one page of records and stores the total count for pagination. Every
 * result reaches the view through ViewData, with the lists and records serialized to JSON strings.
 * GetNetworkLogs reads PageSize, so PageSize must be set before it runs.
 */
using CollectDiagnostic.Common;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace CollectDiagnostic.Pages
{
    public class PreviewNetworkDiagnosticModel : PageModel
    {
        /// <summary>
        /// A new repository is created on each GetNetworkLogs call, so no repository state carries
        /// over between requests.
        /// </summary>
        private GenericRepository<NetworkAnalysisModel> _repoNetworkAnalysis;
        /// <summary>
        /// Number of records per page, passed to the repository query and to the view; OnGet sets
        /// it to 10 before any query runs.
        /// </summary>
        public int PageSize { get; set; }
        public void OnGet(int curpage, string username, string product, string status, string fromDate, string toDate, string sortBy, string prevSortBy, string sortOrder)
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            PageSize = 10;
            BasicSetup(product, status);
            var sortEx = SortLogic(sortBy, prevSortBy, sortOrder);
            // A missing curpage binds to 0, so it is treated as the first page.
            curpage = curpage == 0 ? 1 : curpage;
            // The returned total is the out count from the repository query, passed on unchanged
            // to ApplyPagination.
            int totalcount = GetNetworkLogs(curpage, username, product, status, fromDate, toDate, sortEx);
            ApplyPagination(curpage, totalcount);
        }
        /// <summary>
        /// Turns the requested column and order into a SortExpression and stores the resolved
        /// values in ViewData so the view can reproduce the current sort. When the clicked column
        /// equals prevSortBy, the direction flips. For example, sortBy "status", prevSortBy
        /// "status" and sortOrder "desc" give ascending on Status.
        /// </summary>
        public SortExpression<NetworkAnalysisModel> SortLogic(string sortBy, string prevSortBy, string sortOrder)
        {
            //For default sorting when page load
            if (string.IsNullOrEmpty(sortBy))
            {
                // With no column requested, the list shows the newest records first; this default
                // still passes through the toggle below if prevSortBy is "createdOn".
                sortBy = "createdOn";
                sortOrder = "desc";
            }

            //For sorting order desc => asc => desc
            if (!string.IsNullOrEmpty(prevSortBy) && prevSortBy == sortBy)
            {
                // prevSortBy is compared case-sensitively here, while the column match below
                // ignores case. Any sortOrder other than "desc", including null, flips to "desc".
                sortOrder = sortOrder == "desc" ? "asc" : "desc";
            }

            ViewData["sortOrder"] = sortOrder;
            ViewData["sortBy"] = sortBy;
            ViewData["prevSortBy"] = prevSortBy ?? string.Empty;

            // This is the fallback for any column name not matched below, so an unknown sortBy
            // sorts by NetworkAnalysisId descending.
            SortExpression<NetworkAnalysisModel> sortEx = new SortExpression<NetworkAnalysisModel>(p => p.NetworkAnalysisId, ListSortDirection.Descending);
            switch (sortBy)
            {
                case null:
                    sortEx = new SortExpression<NetworkAnalysisModel>(p => p.NetworkAnalysisId, ListSortDirection.Descending);
                    break;
                default:
                    // Each branch below treats only the exact string "desc" as descending. Any
                    // other sortOrder, null included, sorts ascending; for example sortBy
                    // "Duration" with no sortOrder sorts Duration ascending.
                    if (sortBy.ToLower() == "createdon")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.CreatedOn, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.CreatedOn, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "description")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Description, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Description, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "status")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Status, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Status, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "starttime")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.StartTime, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.StartTime, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "endtime")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.EndTime, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.EndTime, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "duration")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Duration, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Duration, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "responsemessage")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.ResponseMessage, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.ResponseMessage, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "genericmessage")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.GenericMessage, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.GenericMessage, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "url")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.URL, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.URL, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "userid")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Userid, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Userid, ListSortDirection.Ascending);
                        }
                    }
                    else if (sortBy.ToLower() == "product")
                    {
                        if (sortOrder == "desc")
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Product, ListSortDirection.Descending);
                        }
                        else
                        {
                            sortEx = new SortExpression<NetworkAnalysisModel>(p => p.Product, ListSortDirection.Ascending);
                        }
                    }
                    break;
            }
            return sortEx;
        }
        /// <summary>
        /// The first entry of each list is a "select" item with an empty value, which is marked
        /// selected when no filter was passed.
        /// </summary>
        public void BasicSetup(string selproduct, string selstatus)
        {
            var products = new List<SelectListItem>();
            products.Add(new SelectListItem() { Text = "select", Value = "", Selected = String.IsNullOrEmpty(selproduct) });
            // Only active products are listed. The selected product must match ProductName
            // exactly, including case, unlike the status match below.
            products.AddRange(new GenericRepository<Product>().GetAll().Where(a => a.IsActive).Select(e => new SelectListItem { Value = e.ProductName, Text = e.ProductName, Selected = e.ProductName.Equals(selproduct) }).ToList());
            ViewData["productList"] = JsonConvert.SerializeObject(products);

            // Set up status list and load up the values that are passed back

            var statuses = new List<SelectListItem>();
            statuses.Add(new SelectListItem() { Text = "select", Value = "", Selected = String.IsNullOrEmpty(selstatus) });
            // Status matching ignores case, so a status of "SUCCESS" still marks the Success item
            // as selected.
            statuses.Add(new SelectListItem() { Text = "Success", Value = "Success", Selected = (!String.IsNullOrEmpty(selstatus) && selstatus.ToLower().Equals("success")) });
            statuses.Add(new SelectListItem() { Text = "Fail", Value = "Fail", Selected = (!String.IsNullOrEmpty(selstatus) && selstatus.ToLower().Equals("fail")) });
            ViewData["statuslist"] = JsonConvert.SerializeObject(statuses);
        }
        /// <summary>
        /// Builds the filter, fetches one page, and stores the page and the echoed filter values in
        /// ViewData. The return value is the count the repository reports through its out
        /// parameter.
        /// </summary>
        public int GetNetworkLogs(int page, string username, string product, string status, string fromDate, string toDate, SortExpression<NetworkAnalysisModel> sortEx)
        {
            // Starts from an always-true predicate, so with no filters every record matches; each
            // non-empty filter is ANDed on.
            var predicate = PredicateBuilder.True<NetworkAnalysisModel>();

            if (!String.IsNullOrEmpty(username))
            {
                predicate = predicate.And(d => d.Userid == username);
            }
            if (!String.IsNullOrEmpty(product))
            {
                predicate = predicate.And(d => d.Product == product);
            }
            if (!String.IsNullOrEmpty(status))
            {
                predicate = predicate.And(d => d.Status == status);
            }
            if (!string.IsNullOrEmpty(fromDate))
            {
                // The date strings are converted inside the expression with Convert.ToDateTime,
                // which uses the current culture; text it cannot parse raises a FormatException.
                predicate = predicate.And(d => d.CreatedOn >= Convert.ToDateTime(fromDate));
            }
            if (!string.IsNullOrEmpty(toDate))
            {
                // One day is added and the comparison is strict, so a toDate of day D matches
                // everything before midnight at the start of D+1, covering all of day D.
                predicate = predicate.And(d => d.CreatedOn < Convert.ToDateTime(toDate).AddDays(1));
            }

            _repoNetworkAnalysis = new GenericRepository<NetworkAnalysisModel>();
            // Passes the sort, filter, page number and PageSize in one call; the total count comes
            // back through the out parameter.
            List<NetworkAnalysisModel> logs = _repoNetworkAnalysis.Get(sortEx, out int totalcount, predicate, page, PageSize).ToList();

            ViewData["NetworkAnalysis"] = JsonConvert.SerializeObject(logs);
            // Null filters are echoed as empty strings so the view always receives a string.
            ViewData["product"] = product ?? string.Empty;
            ViewData["status"] = status ?? string.Empty;
            ViewData["username"] = username ?? string.Empty;
            ViewData["fromdate"] = fromDate ?? string.Empty;
            ViewData["todate"] = toDate ?? string.Empty;
            // This can be below PageSize on the last page, or zero when nothing matches.
            ViewData["ActualRecordPerPage"] = logs.Count;
            return totalcount;
        }
        /// <summary>
        /// Stores the page number, total count and page size for the view.
        /// </summary>
        public void ApplyPagination(int page, int totalcount)
        {
            ViewData["CurrentPage"] = page;
            ViewData["TotalCount"] = totalcount;
            ViewData["PageSize"] = PageSize;
        }
    }

}

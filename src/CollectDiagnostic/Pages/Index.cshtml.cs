/*
 * Builds the start page from query values, which can be overridden by request items. It lists
 * active products for selection and, when a connection test is requested, runs a network analysis
 * and stores the result in session. The session keys written here (cd_username, Network_Analysis,
 * Network_Analysis_Error) are the same keys the network diagnostic page reads, so the user's name
 * and the analysis outcome carry across pages.
 */
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace CollectDiagnostic.Pages
{
    public class IndexModel : PageModel
    {
        private GenericRepository<Product> _repoProduct;

        public void OnGet([FromQuery] string product, string username, bool testconn)
        {
            try
            {
                // Values already placed in HttpContext.Items for this request take priority over
                // the bound query arguments. For testconn, Convert.ToBoolean accepts only true or
                // false text and throws FormatException on anything else.
                if (HttpContext.Items.ContainsKey("product"))
                {
                    product = Convert.ToString(HttpContext.Items["product"]);
                }
                if (HttpContext.Items.ContainsKey("username"))
                {
                    username = Convert.ToString(HttpContext.Items["username"]);
                }
                if (HttpContext.Items.ContainsKey("testconn"))
                {
                    testconn = Convert.ToBoolean(HttpContext.Items["testconn"]);
                }

                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["Product"] = product ?? string.Empty;
               
                ViewData["Username"] = username ?? string.Empty;

                if (HttpContext.Session.Keys.Contains("cd_username"))
                {
                    HttpContext.Session.Remove("cd_username");
                }
                // A null username is stored as an empty string, so after this page runs, later
                // session reads get empty text rather than null.
                HttpContext.Session.SetString("cd_username", username ?? string.Empty);

                _repoProduct = new GenericRepository<Product>();
                List<SelectListItem> lstproduct = _repoProduct.GetAll()
                    .Where(a => a.IsActive == true).ToList()
                    .Select(a => new SelectListItem
                    {
                        Value = a.AppCode,
                        Text = a.ProductName,
                        Selected = a.AppCode.Equals(product) ,
                        
                    }).ToList();
                // When no product was requested, the first active product becomes the default.
                // When a product was requested but matches no AppCode exactly (the comparison is
                // case-sensitive), nothing is selected.
                if(string.IsNullOrEmpty(product) && lstproduct.Count > 0)
                { 
                    lstproduct[0].Selected = true;
                }

                ViewData["productList"] = JsonConvert.SerializeObject(lstproduct);
                
                ViewData["testconn"] = testconn.ToString().ToLower();
                if (testconn)
                {
                    // The returned success flag is ignored; the outcome is recorded only in
                    // session.
                    GetNetworkAnalysis(product);
                    
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public bool GetNetworkAnalysis(string product)
        {
            bool Success = false;
            try
            {
                Common.NetworkAnalysis Networkanalysis = new Common.NetworkAnalysis();
               string response =  Networkanalysis.GetNetworkAnalysisReport(product);
                // On success the error key is set to empty, which the diagnostic page treats as
                // the success marker. On failure the whole exception is serialized into that key
                // instead.
                HttpContext.Session.Remove("Network_Analysis_Error");
                HttpContext.Session.SetString("Network_Analysis_Error", string.Empty);

                HttpContext.Session.Remove("Network_Analysis");
                HttpContext.Session.SetString("Network_Analysis", response);
                    

                Success = true;
            }
            catch (Exception ex)
            {
                HttpContext.Session.Remove("Network_Analysis_Error");
                HttpContext.Session.SetString("Network_Analysis_Error", JsonConvert.SerializeObject(ex));
                Success = false;
            }
            return Success;
        }
    }
}

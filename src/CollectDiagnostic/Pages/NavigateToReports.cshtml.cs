using CollectDiagnostic.Common;
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using System.Security.Cryptography;


namespace CollectDiagnostic.Pages
{
    public class NavigateToReportsModel : PageModel
    {
        AppCacheManager _appConfig;
        private readonly IDistributedCache _distributedCache;
        public NavigateToReportsModel(IDistributedCache cache)
        {
            _distributedCache = cache;
            _appConfig = new AppCacheManager(_distributedCache);
        }
        /// <summary>
        /// Preparing the reports page and sending an OTP mail if an email id is given.
        /// </summary>
        /// <param name="emailid"></param>
        public void OnGet(string emailid)
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            ViewData["showEmail"] = !string.IsNullOrEmpty(emailid);

            ViewData["OTPExpiryTime"] = _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue;
            ViewData["Domain"] = _appConfig.GetAppSettingsByKey("eOTPDomain").ConfigValue;

            if (!string.IsNullOrEmpty(emailid))
            {
                OTPoperations otpOperations = new OTPoperations(_distributedCache);
                string mailId = emailid;
                string otp = otpOperations.GenerateOTP();
                ViewData["otp"] = otp;
                string MailBody = _appConfig.GetAppSettingsByKey("eOTPBody").ConfigValue;

                MailBody = MailBody.Replace("{0}", otp);

                MailBody = MailBody.Replace("{1}", _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue);

                otpOperations.SendEmail(mailId, MailBody,
                    _appConfig.GetAppSettingsByKey("eOTPSubject").ConfigValue);
            }

        }
        public IActionResult OnGetOTPVerified()
        {
            try
            {
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["showEmail"] = string.Empty;

                ViewData["OTPExpiryTime"] = _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue;
                ViewData["Domain"] = _appConfig.GetAppSettingsByKey("eOTPDomain").ConfigValue;

                HttpContext.Session.SetString("otpVerifySuccess", "true");

                return new JsonResult("Success.");
            }
            catch (Exception ex)
            {

                return new JsonResult("Error: " + ex.Message);
            }

        }
    }


}

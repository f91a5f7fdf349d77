/*
 * Puts a one-time-password gate in front of the reports. The GET handler checks an email address
 * against a configured domain; on a match it creates a code, keeps the code and its expiry in
 * session and mails the code. The OTPVerified handler later compares a submitted code against
 * those session values and marks the session as verified. Each setting is looked up through
 * AppCacheManager over the injected distributed cache.
 */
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
        /// Preparing the reports page and sending an OTP mail if an email id of the allowed domain is given.
        /// </summary>
        /// <param name="emailid"></param>
        public void OnGet(string emailid)
        {
            ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
            ViewData["vdPath"] = GetConnectionString.GetVDPath();
            // True only for a non-empty address that, after trimming, ends with @ plus the
            // eOTPDomain setting, compared ignoring case. Any other address shows the page without
            // sending mail.
            ViewData["showEmail"] = !string.IsNullOrEmpty(emailid) && emailid.Trim().EndsWith("@" + _appConfig.GetAppSettingsByKey("eOTPDomain").ConfigValue, StringComparison.OrdinalIgnoreCase);

            ViewData["OTPExpiryTime"] = _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue;
            ViewData["Domain"] = _appConfig.GetAppSettingsByKey("eOTPDomain").ConfigValue;

            if ((bool)ViewData["showEmail"])
            {
                OTPoperations otpOperations = new OTPoperations(_distributedCache);
                string otp = otpOperations.GenerateOTP();
                HttpContext.Session.SetString("otp", otp);
                HttpContext.Session.SetString("otpExpiry", DateTime.UtcNow.AddMinutes(Convert.ToDouble(_appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue)).Ticks.ToString());
                string MailBody = _appConfig.GetAppSettingsByKey("eOTPBody").ConfigValue;

                // The eOTPBody template uses {0} for the code and {1} for the expiry in minutes.
                MailBody = MailBody.Replace("{0}", otp);

                MailBody = MailBody.Replace("{1}", _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue);

                otpOperations.SendEmail(emailid, MailBody,
                    _appConfig.GetAppSettingsByKey("eOTPSubject").ConfigValue);
            }

        }
        public IActionResult OnGetOTPVerified(string otp)
        {
            try
            {
                ViewData["NetworkPath"] = HttpContext.Request.Scheme + "://" + HttpContext.Request.Host.ToString() + "/";
                ViewData["vdPath"] = GetConnectionString.GetVDPath();
                ViewData["showEmail"] = string.Empty;

                ViewData["OTPExpiryTime"] = _appConfig.GetAppSettingsByKey("OTPExpiryTime").ConfigValue;
                ViewData["Domain"] = _appConfig.GetAppSettingsByKey("eOTPDomain").ConfigValue;

                // Rejects an empty code, a code that differs from the stored one after trimming,
                // and any check made after the stored expiry. With no code in session the
                // comparison against null fails. A missing expiry converts to 0 ticks, so that
                // case also returns the error.
                if (string.IsNullOrEmpty(otp) || otp.Trim() != HttpContext.Session.GetString("otp") || DateTime.UtcNow.Ticks > Convert.ToInt64(HttpContext.Session.GetString("otpExpiry")))
                {
                    return new JsonResult("Error: the one-time password is wrong or has expired.");
                }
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

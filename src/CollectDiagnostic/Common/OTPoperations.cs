/*
 * Makes one-time passwords and mails text using the SMTP settings that AppCacheManager reads
 * through the given distributed cache.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Distributed;

namespace CollectDiagnostic.Common
{
    public class OTPoperations
    {
        private readonly AppCacheManager _appConfig;

        public OTPoperations(IDistributedCache cache)
        {
            _appConfig = new AppCacheManager(cache);
        }

        /// <summary>
        /// The upper bound is exclusive, giving 0 to 999999, and D6 zero-pads, so 4207 becomes
        /// 004207.
        /// </summary>
        public string GenerateOTP() => RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6");

        // Mails the text through the SMTP server of the settings, from its user name.
        public void SendEmail(string to, string body, string subject)
        {
            string userName = _appConfig.GetAppSettingsByKey("SMTPUserName").ConfigValue;
            // The user name is also the sender; a port setting that is not numeric makes
            // Convert.ToInt32 throw.
            new Email().SendEmail(_appConfig.GetAppSettingsByKey("SMTPServer").ConfigValue,
                Convert.ToInt32(_appConfig.GetAppSettingsByKey("SMTPPort").ConfigValue),
                userName, _appConfig.GetAppSettingsByKey("SMTPPassword").ConfigValue, userName, to, subject, body);
        }
    }
}

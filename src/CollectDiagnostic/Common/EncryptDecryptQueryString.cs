using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;

namespace CollectDiagnostic.Common
{
    // A query parameter q holding the Base64 of the AES-CBC encrypted query text (key and IV in hex in
    // appsettings.json) becomes one HttpContext.Items entry a pair. A q that does not decrypt changes nothing.
    public class EncryptDecryptQueryString
    {
        private readonly RequestDelegate _next;
        private readonly byte[] _key;
        private readonly byte[] _iv;

        public EncryptDecryptQueryString(RequestDelegate next, IConfiguration configuration)
        {
            _next = next;
            _key = Convert.FromHexString(configuration["QueryStringKey"]);
            _iv = Convert.FromHexString(configuration["QueryStringIV"]);
        }

        public async Task InvokeAsync(HttpContext context)
        {
            string q = context.Request.Query["q"];
            if (!string.IsNullOrEmpty(q))
            {
                try
                {
                    using Aes aes = Aes.Create();
                    aes.Key = _key;
                    // An unencoded '+' of the Base64 text arrives as a space.
                    byte[] plain = aes.DecryptCbc(Convert.FromBase64String(q.Replace(' ', '+')), _iv);
                    foreach (var pair in QueryHelpers.ParseQuery(Encoding.UTF8.GetString(plain)))
                    {
                        context.Items[pair.Key] = pair.Value.ToString();
                    }
                }
                catch (FormatException) { }
                catch (CryptographicException) { }
            }
            await _next(context);
        }
    }
}

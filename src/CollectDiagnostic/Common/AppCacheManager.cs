/*
 * Finds a setting by key. The cache entry named AppSettings_ plus the key holds the row as JSON.
 * On a miss, the AppSettings table is queried through a new GenericRepository and the row is then
 * cached.
 */
using CollectDiagnostic.Data;
using CollectDiagnostic.Models;
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;

namespace CollectDiagnostic.Common
{
    // The settings rows of the database, each kept in the distributed cache once read.
    public class AppCacheManager
    {
        private readonly IDistributedCache _cache;

        public AppCacheManager(IDistributedCache cache)
        {
            _cache = cache;
        }

        public AppSettingsModel GetAppSettingsByKey(string key)
        {
            string cached = _cache.GetString("AppSettings_" + key);
            if (cached != null)
            {
                return JsonConvert.DeserializeObject<AppSettingsModel>(cached);
            }
            AppSettingsModel setting = new GenericRepository<AppSettingsModel>().GetAll().FirstOrDefault(a => a.ConfigKey == key);
            // A key with no row is not cached, so each lookup of it queries the database again and
            // returns null.
            if (setting != null)
            {
                _cache.SetString("AppSettings_" + key, JsonConvert.SerializeObject(setting));
            }
            return setting;
        }
    }
}

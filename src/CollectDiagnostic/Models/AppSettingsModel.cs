/*
 * One setting: a unique string key and its string value.
 */
using System.ComponentModel.DataAnnotations;

namespace CollectDiagnostic.Models
{
    public class AppSettingsModel
    {
        [Key]
        public string ConfigKey { get; set; }
        public string ConfigValue { get; set; }
    }
}

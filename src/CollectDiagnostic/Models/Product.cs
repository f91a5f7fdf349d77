/*
 * A product keyed by its code, with its name, active flag and contact address.
 */
using System.ComponentModel.DataAnnotations;

namespace CollectDiagnostic.Models
{
    public class Product
    {
        [Key]
        public string AppCode { get; set; }
        public string ProductName { get; set; }
        public bool IsActive { get; set; }
        public string MailId { get; set; }
    }
}

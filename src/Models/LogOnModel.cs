/*
 * Log-on form model whose data annotations drive validation and display labels: only the user name
 * is required, and the password is marked with the password data type.
 */
using System.ComponentModel.DataAnnotations;

namespace synchronizer.Models
{
    public class LogOnModel
    {
        [Required]
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Display(Name = "Domain")]
        public string Domain { get; set; }

        [DataType(DataType.Password)]
        [Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Remember me")]
        public bool RememberMe { get; set; }
    }
}

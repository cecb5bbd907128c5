namespace BillingApp.Models
{
    public class User
    {
        public int UserId { get; set; }
        public string Username { get; set; } = string.Empty;
        /// <summary>
        /// Only a hash of the password is held. IsActive and IsApproved both default to false,
        /// unlike the other models here, which start active.
        /// </summary>
        public string PasswordHash { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public bool IsApproved { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}

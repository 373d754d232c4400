/*
 * Holds one user account record with login, several password fields, security question and
 * refresh-token data. Dates and times are kept as strings, so the stored text passes through
 * unchanged and attribute queries compare it as text.
 */
namespace iDeal.Api.Data.Entity
{
    public class User
    {
        /// <summary>
        /// UserId is an int, so GetByIdAsync can match it through Convert.ToInt32.
        /// </summary>
        public int UserId { get; set; }
        public string? Name { get; set; }
        public string? MobileNumber { get; set; }
        public string? EmailId { get; set; }
        public string? LoginId { get; set; }
        public string? Password { get; set; }
        public string? PasswordUpdateDate { get; set; }
        public string? LastLoginDT { get; set; }
        public int FailedLoginCount { get; set; }
        public int RoleId { get; set; }
        public int DepartmentId { get; set; }
        public string? Status { get; set; }
        public int QuestionId { get; set; }
        public string? SecondPassword { get; set; }
        public string? ThirdPassword { get; set; }
        public string? FourthPassword { get; set; }
        public string? FifthPassword { get; set; }
        public string? Answer { get; set; }
        public string? ActionBy { get; set; }
        public string? ActionDate { get; set; }

        public string? RefreshToken { get; set; }
        public string? RefreshTokenExpiryTime { get; set; }
    }
}

/*
 * Carries a login id, a security question id with its answer, and a new password.
 */
namespace iDeal.Api.Common.DTO
{
    public class ForgotPasswordDto
    {
        public string LoginId { get; set; } = string.Empty;
        public int QuestionId { get; set; }
        public string Answer { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
    }
}

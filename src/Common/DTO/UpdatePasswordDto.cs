/*
 * Carries the current password and the new one, both defaulting to empty.
 */
namespace iDeal.Api.Common.DTO
{
    public class UpdatePasswordDto
    {
        public string Password { get; set; } = string.Empty;
        public string NewPassword { get; set; } = string.Empty;
    }
}

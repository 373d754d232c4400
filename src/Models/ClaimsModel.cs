/*
 * Returns the value of the first claim of a given type, or an empty string if there is none.
 */
using System.Security.Claims;

namespace iDeal.Api.Models
{
    public class ClaimsModel
    {
        public string GetClaimValue(ClaimsPrincipal user, string claimType)
        {
            var claim = user.FindFirst(claimType);
            return claim?.Value ?? string.Empty;
        }
    }
}

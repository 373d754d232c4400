/*
 * Lists the authentication methods, each pinned to an explicit integer value.
 */
namespace iDeal.Api.Common.Enums;

public enum AuthOptions
{
    Internal = 0,
    Ldap = 1,
    Saml = 2,
    SecretKey = 3
}

/*
 * Checks a login against an LDAP directory once IUserService confirms the login id exists.
 * ValidateUser reads the LdapSettings section, rejects unknown users and empty passwords, and then
 * picks the plain or SSL helper by UseSecureSocketLayer. Each helper opens its own LdapConnection,
 * binds with the supplied credentials and searches the configured base for a person entry with
 * that account name. A failed bind or any other exception inside the helper is logged and counts
 * as failure. CreateLdapDirectoryIdentifier turns the server setting into a host and port.
 */
using iDeal.Api.Common.DTO;
using iDeal.Api.Data.Entity;
using iDeal.Api.Services.Contracts;
using System;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace iDeal.Api.Auth;

public class LdapUserValidation : IUserValidation
{
    private readonly Serilog.ILogger _logger;
    private readonly IUserService _userService;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public LdapUserValidation(Serilog.ILogger logger, IUserService userService, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _logger = logger.ForContext<LdapUserValidation>();
        _userService = userService;
        _configuration = configuration;
    }

    /// <summary>
    /// Returns true only when the user exists locally, the directory accepts the bind and the
    /// search finds the account. Each false case logs its own warning. A missing DirectoryPath or
    /// DirectoryDomain becomes an empty string rather than null.
    /// </summary>
    public async Task<bool> ValidateUser(UserAuthenticationDto userAuthDto)
    {
        var ldapSection = _configuration.GetSection("LdapSettings");
        string ldapBaseDn = ldapSection["DirectoryPath"] ?? string.Empty;
        string ldapServer = ldapSection["DirectoryDomain"] ?? string.Empty;
        // Convert.ToBoolean accepts only the texts true or false, in any case. Any other value
        // throws FormatException here, before any lookup.
        bool useSecureSocketLayer = Convert.ToBoolean(ldapSection["UseSecureSocketLayer"] ?? "false");

        string LoginId = userAuthDto.LoginId ?? string.Empty;
        string Password = userAuthDto.Password ?? string.Empty;
        
        // The local lookup comes first, so a directory account with no matching application user
        // is refused without contacting the server.
        User? user = await _userService.FindByLoginId(LoginId);
        if (user == null)
        {
            _logger.Warning("ValidateUser: Username not found.");
            return false;
        }

        // A bind with an empty password is an unauthenticated bind, which a directory may accept.
        if (string.IsNullOrEmpty(Password))
        {
            _logger.Warning("ValidateUser: Authentication failed. Empty password.");
            return false;
        }

        bool IsAuthenticated = useSecureSocketLayer
            ? LdapAuthenticateUserSsl(LoginId, Password, ldapServer, ldapBaseDn)
            : LdapAuthenticateUser(LoginId, Password, ldapServer, ldapBaseDn);

        if (!IsAuthenticated)
        {
            _logger.Warning("ValidateUser: Authentication failed. Wrong username or password.");
            return false;
        }

        return true;
    }

    private bool LdapAuthenticateUser(string userName, string password, string ldapServer, string ldapBaseDn)
    {
        // ProtocolVersion defaults to 3 and AuthType to Negotiate. A non-numeric ProtocolVersion
        // makes int.Parse throw outside the try, so the exception leaves ValidateUser instead of
        // turning into false.
        var ldapSection = _configuration.GetSection("LdapSettings");
        bool isAuthenticated = false;
        int protocolVersion = int.Parse(ldapSection["ProtocolVersion"] ?? "3");
        string authType = ldapSection["AuthType"] ?? "Negotiate";

        try
        {
            // An empty DirectoryDomain yields no parts, so parts[0] throws inside this try and the
            // result is false.
            using var connection = new LdapConnection(CreateLdapDirectoryIdentifier(ldapServer, false));
            var credential = new NetworkCredential(userName, password);

            connection.SessionOptions.SecureSocketLayer = false;
            connection.SessionOptions.ProtocolVersion = protocolVersion;
            connection.AuthType = Enum.Parse<AuthType>(authType, true);
            // Bind throws when the directory rejects the credentials, which skips the search and
            // leaves isAuthenticated false.
            connection.Bind(credential);

            // The bound user must also be found as a person under ldapBaseDn. Escaping the login
            // id keeps its characters from altering the filter.
            var searchRequest = new SearchRequest(ldapBaseDn,
                $"(&(objectClass=user)(objectCategory=person)(samaccountname={EscapeLdapFilterValue(userName)}))",
                SearchScope.Subtree, "samaccountname");

            var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

            if (searchResponse.Entries.Count > 0)
            {
                isAuthenticated = true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "LDAP authentication failed.");
        }

        return isAuthenticated;
    }

    private bool LdapAuthenticateUserSsl(string userName, string password, string ldapServer, string ldapBaseDn)
    {
        var ldapSection = _configuration.GetSection("LdapSettings");
        bool isAuthenticated = false;
        int protocolVersion = int.Parse(ldapSection["ProtocolVersion"] ?? "3");
        string authType = ldapSection["AuthType"] ?? "Negotiate";

        try
        {
            using var connection = new LdapConnection(CreateLdapDirectoryIdentifier(ldapServer, true));
            var credential = new NetworkCredential(userName, password);

            connection.SessionOptions.SecureSocketLayer = true;
            connection.SessionOptions.ProtocolVersion = protocolVersion;
            connection.SessionOptions.VerifyServerCertificate += VerifyServerCertificate;
            connection.AuthType = Enum.Parse<AuthType>(authType, true);
            connection.Bind(credential);

            var searchRequest = new SearchRequest(ldapBaseDn,
                $"(&(objectClass=user)(objectCategory=person)(samaccountname={EscapeLdapFilterValue(userName)}))",
                SearchScope.Subtree, "samaccountname");

            var searchResponse = (SearchResponse)connection.SendRequest(searchRequest);

            if (searchResponse.Entries.Count > 0)
            {
                isAuthenticated = true;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "LDAP SSL authentication failed.");
        }

        return isAuthenticated;
    }

    private LdapDirectoryIdentifier CreateLdapDirectoryIdentifier(string ldapServer, bool useSecureSocketLayer)
    {
        var parts = ldapServer.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string serverName = parts[0];
        // With SSL the port is SecurePort (636 when unset) and any port in the server string is
        // ignored. Without SSL the port is 389 unless the string carries one. For example,
        // host:3268 gives port 3268 without SSL, and host alone gives 389.
        int defaultPort = useSecureSocketLayer ? int.Parse(_configuration["LdapSettings:SecurePort"] ?? "636") : 389;

        // If port is not provided in the server string, use the default port
        if (!useSecureSocketLayer && parts.Length > 1 && int.TryParse(parts[1], out int port))
        {
            defaultPort = port;
        }

        return new LdapDirectoryIdentifier(serverName, defaultPort, fullyQualifiedDnsHostName: false, connectionless: false);
    }

    /// <summary>
    /// Accepts the certificate only when X509Chain.Build succeeds under the default chain policy. A
    /// conversion or build exception is logged and rejects the certificate.
    /// </summary>
    private bool VerifyServerCertificate(LdapConnection connection, X509Certificate certificate)
    {
        try
        {
            using var serverCertificate = new X509Certificate2(certificate);
            using var chain = new X509Chain();
            return chain.Build(serverCertificate);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "LDAP server certificate verification failed.");
            return false;
        }
    }

    /// <summary>
    /// Replaces each of the five filter-special characters with a backslash and its two-digit hex
    /// code, and copies every other character unchanged. For example, ab(c becomes ab\28c, and an
    /// empty value gives an empty string.
    /// </summary>
    private static string EscapeLdapFilterValue(string value)
    {
        var builder = new StringBuilder();
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\\': builder.Append("\\5c"); break;
                case '*': builder.Append("\\2a"); break;
                case '(': builder.Append("\\28"); break;
                case ')': builder.Append("\\29"); break;
                case '\0': builder.Append("\\00"); break;
                default: builder.Append(ch); break;
            }
        }
        return builder.ToString();
    }
}

/*
 * Checks the two sign-in modes that replace the stored password: AuthOption 1 with LdapSettings,
 * run against the directory stub, and AuthOption 3 with a shared secret key. In both modes the
 * login id must also exist in the User store. The password is checked against the directory or the
 * key, never against the stored password.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Xml.Linq;

namespace iDeal.Api.Tests;

public class SignInOptionTests
{
    /// <summary>
    /// Each attempt uses a new client, so no client state carries over between sign-ins.
    /// </summary>
    private static async Task<HttpStatusCode> Login(ApiFactory factory, string loginId, string password) =>
        (await factory.CreateClient().PostAsJsonAsync("api/Authentication/login", new { loginId, password })).StatusCode;

    /// <summary>
    /// A store row with an empty password, since under LDAP the stored password is not what gets
    /// checked.
    /// </summary>
    private static XElement User(int id, string loginId) =>
        new("Row", new XAttribute("UserId", id), new XAttribute("LoginId", loginId), new XAttribute("Password", ""), new XAttribute("Status", "1"));

    [Fact]
    public async Task Ldap_signs_in_a_user_of_the_store_with_the_directory_password()
    {
        using var ldap = new LdapStub(("admin", "Directory@123", "admin"));
        using var factory = new ApiFactory(ldap.Settings());

        var token = await factory.LoginAsync(factory.CreateClient(), "admin", "Directory@123");

        Assert.False(string.IsNullOrEmpty(token.AccessToken));
    }

    [Fact]
    public async Task Ldap_refuses_a_wrong_or_empty_password_and_a_login_id_missing_from_the_store()
    {
        using var ldap = new LdapStub(("admin", "Directory@123", "admin"), ("ghost", "Ghost@123", "ghost"));
        using var factory = new ApiFactory(ldap.Settings());

        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", "Admin@123"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "ghost", "Ghost@123"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", ""));
    }

    [Fact]
    public async Task Ldap_filter_values_are_escaped()
    {
        // The account bound as al* has sAMAccountName alice, next to a real alice. A literal
        // search for al* finds no such name and must fail, whereas an unescaped * would match
        // alice. The o(b)\x* account is found only if its parentheses, backslash and star are all
        // escaped.
        using var ldap = new LdapStub(("al*", "Star@123", "alice"), ("alice", "Alice@123", "alice"), (@"o(b)\x*", "Odd@1234", @"o(b)\x*"));
        using var factory = new ApiFactory(ldap.Settings());
        factory.WriteRows("User", User(1, "al*"), User(2, @"o(b)\x*"));

        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "al*", "Star@123"));
        Assert.Equal(HttpStatusCode.OK, await Login(factory, @"o(b)\x*", "Odd@1234"));
    }

    [Fact]
    public async Task Ldap_takes_the_port_from_DirectoryDomain()
    {
        using var ldap = new LdapStub(("admin", "Directory@123", "admin"));
        // Binding to port 0 and then stopping yields a loopback port with nothing listening.
        // Sign-in must fail there, which shows the port written in DirectoryDomain is the one
        // used.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = ldap.Settings();
        settings["LdapSettings:DirectoryDomain"] = $"127.0.0.1:{closedPort}";
        using var factory = new ApiFactory(settings);

        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", "Directory@123"));
    }

    [Fact]
    public async Task Secret_key_signs_in_a_known_user_with_the_key()
    {
        using var factory = new ApiFactory(new() { ["AuthOption"] = "3", ["SecretKeyAuthSettings:SecretKey"] = "shared-secret-key" });

        Assert.Equal(HttpStatusCode.OK, await Login(factory, "admin", "shared-secret-key"));
        // The stored password Admin@123 is refused, so only the key is accepted.
        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", "Admin@123"));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "nobody", "shared-secret-key"));
    }

    [Fact]
    public async Task Secret_key_refuses_everyone_when_no_key_is_set()
    {
        // With the key set to empty, an empty password must not match it.
        using var factory = new ApiFactory(new() { ["AuthOption"] = "3", ["SecretKeyAuthSettings:SecretKey"] = "" });

        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", ""));
        Assert.Equal(HttpStatusCode.Unauthorized, await Login(factory, "admin", "Admin@123"));
    }
}

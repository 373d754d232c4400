/*
 * Drives the authentication endpoints over HTTP against a host built by ApiFactory, with a new
 * factory per test that is disposed when the test ends. Each test signs in or refreshes through
 * the client, then checks the response and the User and UserActivity rows the factory reads back.
 * The refresh tests chain their calls: the pair from a sign-in goes to refresh, and the same old
 * pair is then sent again to check that it is refused.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Xml.Linq;
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Tests;

public class AuthenticationTests
{
    [Fact]
    public async Task Admin_signs_in_and_the_login_is_recorded()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();

        var token = await factory.LoginAsync(client);

        Assert.False(string.IsNullOrEmpty(token.AccessToken));
        Assert.False(string.IsNullOrEmpty(token.RefreshToken));
        // Single() also asserts that the store holds exactly one user, the seeded admin. Its
        // stored refresh token must equal the one handed out, which the refresh tests below depend
        // on.
        var admin = factory.ReadRows("User").Single();
        Assert.Equal(token.RefreshToken, admin.Attribute("RefreshToken")!.Value);
        Assert.NotEqual("", admin.Attribute("LastLoginDT")!.Value);
        // Details holds field|old|new triples, so this entry records LoginId going from null to
        // admin.
        Assert.Contains("LoginId|null|admin", factory.ReadRows("UserActivity").Single().Attribute("Details")!.Value);
    }

    [Fact]
    public async Task Wrong_password_gives_401_with_the_message()
    {
        using var factory = new ApiFactory();
        var response = await factory.CreateClient().PostAsJsonAsync("api/Authentication/login", new { loginId = "admin", password = "wrong" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        Assert.Contains("Invalid login id or password.", await response.Content.ReadAsStringAsync());

        // The User store is replaced with a single account whose stored password is empty, to
        // check that an empty password never matches an empty stored one.
        factory.WriteRows("User", new XElement("Row", new XAttribute("UserId", 1), new XAttribute("LoginId", "maker"), new XAttribute("Password", ""), new XAttribute("Status", "1")));
        var emptyPassword = await factory.CreateClient().PostAsJsonAsync("api/Authentication/login", new { loginId = "maker", password = "" });
        Assert.Equal(HttpStatusCode.Unauthorized, emptyPassword.StatusCode);
    }

    [Fact]
    public async Task A_bad_bearer_token_is_answered_once_and_only_where_a_token_is_needed()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();
        // The bad bearer header is set on the client, so it goes with both requests. Login must
        // still answer 200 because that endpoint needs no token. The department call must answer
        // 401 with exactly one JSON body, neither repeated nor mixed with another response.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-token");

        var login = await client.PostAsJsonAsync("api/Authentication/login", new { loginId = "admin", password = "Admin@123" });
        var departments = await client.GetAsync("api/Department/getAll");

        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, departments.StatusCode);
        Assert.Equal("{\"statusCode\":401,\"message\":\"Authentication failed: Token is invalid or expired\"}", await departments.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Sign_ins_at_the_same_time_get_their_own_activity_records()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();

        // Eight sign-ins run at once on one client. Each writes one activity row, and a
        // distinct-Id count of 8 shows that no two rows share an Id.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => factory.LoginAsync(client)));

        Assert.Equal(8, factory.ReadRows("UserActivity").Select(a => a.Attribute("Id")!.Value).Distinct().Count());
    }

    [Fact]
    public async Task Refresh_gives_a_new_pair_and_refuses_a_forged_token()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();
        var token = await factory.LoginAsync(client);

        var refreshed = await client.PostAsJsonAsync("api/Authentication/refresh", token);
        var pair = await refreshed.Content.ReadFromJsonAsync<TokenDto>();
        Assert.Equal(HttpStatusCode.OK, refreshed.StatusCode);
        // Refresh rotates the refresh token, so the new pair differs from the one that was sent.
        Assert.NotEqual(token.RefreshToken, pair!.RefreshToken);

        var forged = await client.PostAsJsonAsync("api/Authentication/refresh", token with { RefreshToken = "forged" });
        string body = await forged.Content.ReadAsStringAsync();
        Assert.False(forged.IsSuccessStatusCode);
        // A refused refresh must carry no token pair in its body, only the error message.
        Assert.DoesNotContain("accessToken", body);
        Assert.Contains("The refresh token is invalid or has expired.", body);

        // The original pair was already rotated above, so sending it again must fail.
        var reused = await client.PostAsJsonAsync("api/Authentication/refresh", token);
        Assert.False(reused.IsSuccessStatusCode);
    }

    [Fact]
    public async Task Refresh_refuses_an_access_token_signed_with_another_key()
    {
        using var factory = new ApiFactory();
        // The override changes JwtSettings:SecretKey for the second host only. Its access token,
        // sent with the first host's valid refresh token, must be rejected as invalid.
        using var other = new ApiFactory(new() { ["JwtSettings:SecretKey"] = "another-signing-key-of-at-least-32-bytes" });
        var token = await factory.LoginAsync(factory.CreateClient());
        var foreign = await other.LoginAsync(other.CreateClient());

        var response = await factory.CreateClient().PostAsJsonAsync("api/Authentication/refresh", token with { AccessToken = foreign.AccessToken });

        Assert.Contains("The token is invalid.", await response.Content.ReadAsStringAsync());
    }
}

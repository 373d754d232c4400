/*
 * Tests the User endpoints end to end: create, read, update and delete, login id conflicts and
 * rule failures, password changes, forgotten passwords and reset requests. Values are passed
 * through Client.Hybrid before they are sent. Reads that return user data need a mixKey header,
 * which WithMixKey adds, and returned fields are turned back to text by Plain. Each fact builds
 * its own ApiFactory, so the store starts with the admin row alone; the first inserted user gets
 * id 2 and the next id 3. Results are checked through the API and by reading stored rows and
 * activity records from the factory.
 */
using System.Net;
using System.Net.Http.Json;
using iDeal.Api.Common;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Utils;

namespace iDeal.Api.Tests;

public class UserTests
{
    /// <summary>
    /// The name is built from the upper-cased login id, so "alice" becomes "User ALICE", which the
    /// CRUD test later reads back. The role and department ids are fixed at 2 and 1.
    /// </summary>
    private static UserDto NewUser(ApiFactory factory, string loginId, string email = "user@ideal.test", string password = "Start@123") => new()
    {
        Name = Client.Hybrid(factory.RepositoryPath, "User " + loginId.ToUpperInvariant()),
        EmailId = Client.Hybrid(factory.RepositoryPath, email),
        MobileNumber = Client.Hybrid(factory.RepositoryPath, "5550100"),
        LoginId = Client.Hybrid(factory.RepositoryPath, loginId),
        Password = Client.Hybrid(factory.RepositoryPath, password),
        RoleId = 2,
        DepartmentId = 1,
        Status = "1"
    };

    /// <summary>
    /// Builds the request by hand because the mixKey header is added per request and not on the
    /// shared client. A body, when given, is sent as JSON.
    /// </summary>
    private static HttpRequestMessage WithMixKey(ApiFactory factory, HttpMethod method, string url, object? body = null)
    {
        var request = new HttpRequestMessage(method, url) { Content = body == null ? null : JsonContent.Create(body) };
        request.Headers.Add("mixKey", Client.MixKey(factory.RepositoryPath));
        return request;
    }

    /// <summary>
    /// Decrypts a returned field with Client.Passphrase; the null-forgiving operator only silences
    /// the compiler warning.
    /// </summary>
    private static string Plain(string? encrypted) => AesEncryption.Decrypt(encrypted!, Client.Passphrase);

    [Fact]
    public async Task Users_are_created_read_updated_and_deleted()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();

        var created = await client.PostAsJsonAsync("api/User/insert", NewUser(factory, "alice"));
        await client.PostAsJsonAsync("api/User/insert", NewUser(factory, "bob"));
        // getAll, getById and getByLoginId are all sent with the mix key; without it the API
        // answers with the missing-key message the next fact checks.
        var all = await (await client.SendAsync(WithMixKey(factory, HttpMethod.Get, "api/User/getAll"))).Content.ReadFromJsonAsync<List<UserDto>>();
        var alice = await (await client.SendAsync(WithMixKey(factory, HttpMethod.Get, "api/User/getById/2"))).Content.ReadFromJsonAsync<UserDto>();
        var bob = await (await client.SendAsync(WithMixKey(factory, HttpMethod.Get, "api/User/getByLoginId/bob"))).Content.ReadFromJsonAsync<UserDto>();

        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // Users come back in insertion order: the seeded admin, then the two inserts.
        Assert.Equal(new[] { "admin", "alice", "bob" }, all!.Select(u => Plain(u.LoginId)));
        Assert.Equal(("User ALICE", "user@ideal.test", "Start@123"), (Plain(alice!.Name), Plain(alice.EmailId), Plain(alice.Password)));
        // bob is the second insert after the admin, so his id is 3.
        Assert.Equal(3, bob!.UserId);

        // The update reuses NewUser with a new e-mail and then a new name, and keeps UserId 2 so
        // that it targets alice.
        var update = NewUser(factory, "alice", "alice@ideal.test");
        update.UserId = 2;
        update.Name = Client.Hybrid(factory.RepositoryPath, "Alice Martin");
        var updated = await client.PutAsJsonAsync("api/User/update", update);
        // After the delete, bob is gone from getAll, yet an activity row records his Status going
        // from 1 to 2.
        var deleted = await client.DeleteAsync("api/User/delete/3");

        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        all = await (await client.SendAsync(WithMixKey(factory, HttpMethod.Get, "api/User/getAll"))).Content.ReadFromJsonAsync<List<UserDto>>();
        Assert.Equal(new[] { "Administrator", "Alice Martin" }, all!.Select(u => Plain(u.Name)));

        // Details hold Field|old|new entries joined in one string; for a new user the old LoginId
        // shows as null.
        var details = factory.ReadRows("UserActivity").Select(a => (a.Attribute("UpdatedBy")!.Value, a.Attribute("UpdatedFor")!.Value, a.Attribute("Details")!.Value)).ToList();
        Assert.Contains(details, d => d.Item1 == "admin" && d.Item2 == "alice" && d.Item3.Contains("LoginId|null|alice"));
        Assert.Contains(details, d => d.Item2 == "alice" && d.Item3.Contains("Name|User ALICE|Alice Martin") && d.Item3.Contains("EmailId|user@ideal.test|alice@ideal.test"));
        Assert.Contains(details, d => d.Item2 == "bob" && d.Item3 == "Status|1|2");
    }

    [Fact]
    public async Task Taken_login_ids_give_409_and_failed_rules_400()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();
        await client.PostAsJsonAsync("api/User/insert", NewUser(factory, "alice"));

        var taken = await client.PostAsJsonAsync("api/User/insert", NewUser(factory, "alice"));
        var badEmail = await client.PostAsJsonAsync("api/User/insert", NewUser(factory, "carol", "not-an-email"));
        var available = await client.GetAsync("api/User/isLoginIdAvailable/carol");
        // With userId=2, alice's own login counts as available, so an edit can keep its login id;
        // without it the same id gives 409.
        var ownId = await client.GetAsync("api/User/isLoginIdAvailable/alice?userId=2");
        var notAvailable = await client.GetAsync("api/User/isLoginIdAvailable/alice");
        // No mixKey header is sent on this call.
        var noMixKey = await client.GetAsync("api/User/getAll");

        Assert.Equal(HttpStatusCode.Conflict, taken.StatusCode);
        Assert.Contains("A user with this login id already exists.", await taken.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, badEmail.StatusCode);
        Assert.Contains("Enter a valid e-mail address.", await badEmail.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, available.StatusCode);
        Assert.Equal(HttpStatusCode.OK, ownId.StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, notAvailable.StatusCode);
        Assert.Contains("The mix key is missing.", await noMixKey.Content.ReadAsStringAsync());
        // Only the admin and the first alice are stored, because the duplicate and the bad e-mail
        // were both refused.
        Assert.Equal(2, factory.ReadRows("User").Count);
    }

    [Fact]
    public async Task A_new_user_changes_the_password_twice()
    {
        using var factory = new ApiFactory();
        var admin = await factory.SignedInClientAsync();
        await admin.PostAsJsonAsync("api/User/insert", NewUser(factory, "alice"));
        // alice signs in with the password the admin set at insert.
        var alice = await factory.SignedInClientAsync("alice", "Start@123");

        // updatePasswordNew changes the password and also stores security question 2 and its
        // answer, which are checked in the stored row at the end.
        var first = await alice.PutAsJsonAsync("api/User/updatePasswordNew", new UpdatePassNewDto
        {
            Password = Client.Hybrid(factory.RepositoryPath, "Start@123"),
            NewPassword = Client.Hybrid(factory.RepositoryPath, "Second@123"),
            QuestionId = 2,
            Answer = Client.Hybrid(factory.RepositoryPath, "Rex")
        });
        var second = await alice.PutAsJsonAsync("api/User/updatePassword", Change(factory, "Second@123", "Third@123"));
        // Start@123 is still in alice's last five passwords, so it is refused and Third@123 stays
        // in place.
        var reuse = await alice.PutAsJsonAsync("api/User/updatePassword", Change(factory, "Third@123", "Start@123"));
        var wrong = await alice.PutAsJsonAsync("api/User/updatePassword", Change(factory, "Nope@123", "Fourth@123"));

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, reuse.StatusCode);
        Assert.Contains("The new password must differ from the last five passwords.", await reuse.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("The current password is wrong.", await wrong.Content.ReadAsStringAsync());
        // Signing in with Third@123 confirms that the two refused calls changed nothing.
        await factory.SignedInClientAsync("alice", "Third@123");
        // Row 0 is the admin and row 1 is alice; the stored answer reads back as Rex.
        var row = factory.ReadRows("User")[1];
        Assert.Equal(("2", "Rex"), (row.Attribute("QuestionId")!.Value, row.Attribute("Answer")!.Value));
    }

    /// <summary>
    /// Internal so that UserRuleTests can build the same password-change body.
    /// </summary>
    internal static UpdatePasswordDto Change(ApiFactory factory, string current, string next) => new()
    {
        Password = Client.Hybrid(factory.RepositoryPath, current),
        NewPassword = Client.Hybrid(factory.RepositoryPath, next)
    };

    [Fact]
    public async Task Forgotten_password_is_replaced_with_the_right_answer()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();

        // The admin's question 1 expects Blue. The wrong answer must leave the password alone, and
        // the right one sets Renewed@123, which the sign-in at the end proves.
        var wrong = await client.PostAsJsonAsync("api/User/forgotPassword", Forgot(factory, "Red", "Renewed@123"));
        var right = await client.PostAsJsonAsync("api/User/forgotPassword", Forgot(factory, "Blue", "Renewed@123"));

        Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
        Assert.Contains("The security question or answer is wrong.", await wrong.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, right.StatusCode);
        await factory.SignedInClientAsync("admin", "Renewed@123");
    }

    private static ForgotPasswordDto Forgot(ApiFactory factory, string answer, string newPassword) => new()
    {
        LoginId = "admin",
        QuestionId = 1,
        Answer = Client.Hybrid(factory.RepositoryPath, answer),
        NewPassword = Client.Hybrid(factory.RepositoryPath, newPassword)
    };

    [Fact]
    public async Task Reset_requests_are_approved_with_a_new_password_for_the_admin()
    {
        using var factory = new ApiFactory();
        var admin = await factory.SignedInClientAsync();
        await admin.PostAsJsonAsync("api/User/insert", NewUser(factory, "alice"));

        // Two rounds show that a user can request and be reset again after an earlier request was
        // approved; each round expects exactly one open request.
        for (int round = 0; round < 2; round++)
        {
            var requested = await factory.CreateClient().PostAsync("api/User/resetRequest/alice", null);
            var open = await admin.GetFromJsonAsync<List<ResetRequestDto>>("api/User/resetRequests");
            // The open request is posted back as the body with the mix key, and the result's Data
            // carries the new password, which Plain decrypts for alice's sign-in.
            var reset = await admin.SendAsync(WithMixKey(factory, HttpMethod.Post, "api/User/resetPassword", Assert.Single(open!)));
            var result = await reset.Content.ReadFromJsonAsync<OperationResult>();

            Assert.Equal(HttpStatusCode.OK, requested.StatusCode);
            Assert.Equal(HttpStatusCode.OK, reset.StatusCode);
            // An approved request no longer appears among the open ones.
            Assert.Empty((await admin.GetFromJsonAsync<List<ResetRequestDto>>("api/User/resetRequests"))!);
            await factory.SignedInClientAsync("alice", Plain(result!.Data));
        }
        // Approved requests stay stored and are marked IsApproved True rather than removed.
        Assert.All(factory.ReadRows("ResetPassReq"), r => Assert.Equal("True", r.Attribute("IsApproved")!.Value));
    }

    [Fact]
    public async Task Renewing_an_open_request_keeps_one_request()
    {
        using var factory = new ApiFactory();
        var client = factory.CreateClient();
        // A second request for the same user while one is open keeps a single stored row, yet each
        // call still logs AddResetRequest, so two such activity rows are expected. An unknown
        // login gives 404.
        await client.PostAsync("api/User/resetRequest/admin", null);
        await client.PostAsync("api/User/resetRequest/admin", null);
        var unknown = await client.PostAsync("api/User/resetRequest/nobody", null);

        Assert.Single(factory.ReadRows("ResetPassReq"));
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        Assert.Equal(2, factory.ReadRows("UserActivity").Count(a => a.Attribute("Details")!.Value == "AddResetRequest"));
    }
}

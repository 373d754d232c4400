/*
 * Covers role insert, update and delete, the audit listing, and two behaviours of the whole host:
 * the request rate limit and cross-origin headers. Role tests build their state by calling the API
 * in order, so later calls depend on the ids given out earlier: the first inserted role gets 1 and
 * the second gets 2. Deleting a role keeps its row, sets its Status to 2, hides it from reads and
 * writes a Delete audit row.
 */
using System.Net;
using System.Net.Http.Json;
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Tests;

public class RoleAndAuditTests
{
    [Fact]
    public async Task Roles_are_inserted_updated_and_soft_deleted()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();

        await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Maker", Status = "1" });
        await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Checker", Status = "1" });
        var update = await client.PutAsJsonAsync("api/Role/update", new RoleDto { RoleId = 1, Name = "Senior Maker", Status = "1" });
        // Deletes role 2, Checker.
        var delete = await client.DeleteAsync("api/Role/delete/2");

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal(HttpStatusCode.OK, delete.StatusCode);
        var all = await client.GetFromJsonAsync<List<RoleDto>>("api/Role/getAll");
        Assert.Equal("Senior Maker", Assert.Single(all!).Name);
        Assert.Equal("Senior Maker", (await client.GetFromJsonAsync<RoleDto>("api/Role/getById/1"))!.Name);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("api/Role/getById/2")).StatusCode);
        // A second delete of the same role answers 404, because a deleted role counts as not
        // found.
        var again = await client.DeleteAsync("api/Role/delete/2");
        Assert.Equal(HttpStatusCode.NotFound, again.StatusCode);
        Assert.Contains("Role not found.", await again.Content.ReadAsStringAsync());
        // Index 1 is the second stored row, Checker, which is still there with Status 2.
        Assert.Equal("2", factory.ReadRows("Role")[1].Attribute("Status")!.Value);

        var audit = factory.ReadRows("AuditLog");
        Assert.Equal(new[] { "Insert", "Insert", "Update", "Delete" }, audit.Select(a => a.Attribute("ActionType")!.Value));
        // The Delete audit records only the Status change from 1 to 2.
        Assert.Equal("Status|1|2", audit[3].Attribute("ActionDetails")!.Value);
        Assert.Equal("Role deleted.", audit[3].Attribute("Comment")!.Value);
    }

    [Fact]
    public async Task Taken_role_names_give_409_and_a_deleted_role_cannot_be_updated()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();
        await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Maker", Status = "1" });
        await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Checker", Status = "1" });

        // Role names clash regardless of case, so maker is refused against Maker.
        var insert = await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "maker", Status = "1" });
        var rename = await client.PutAsJsonAsync("api/Role/update", new RoleDto { RoleId = 2, Name = "Maker", Status = "1" });
        await client.DeleteAsync("api/Role/delete/1");
        // Once Maker (id 1) is deleted, its name can be used again. The new role takes id 3, so
        // the freed id is not given out again.
        var reuse = await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Maker", Status = "1" });
        // Updating a deleted role answers 400, whereas deleting it again answered 404.
        var updateDeleted = await client.PutAsJsonAsync("api/Role/update", new RoleDto { RoleId = 1, Name = "Other", Status = "1" });

        Assert.Equal(HttpStatusCode.Conflict, insert.StatusCode);
        Assert.Contains("A role with this name already exists.", await insert.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, rename.StatusCode);
        Assert.Equal(HttpStatusCode.OK, reuse.StatusCode);
        Assert.Equal(3, factory.ReadRows("Role").Max(r => int.Parse(r.Attribute("RoleId")!.Value)));
        Assert.Equal(HttpStatusCode.BadRequest, updateDeleted.StatusCode);
    }

    [Fact]
    public async Task Audit_lists_all_entries_and_those_of_one_module()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();
        await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Finance", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        await client.PostAsJsonAsync("api/Role/insert", new RoleDto { Name = "Maker", Status = "1" });
        await client.DeleteAsync("api/Role/delete/1");

        var all = await client.GetFromJsonAsync<List<AuditLogDto>>("api/Audit/getAll");
        var roles = await client.GetFromJsonAsync<List<AuditLogDto>>("api/Audit/getByModule/Role");

        // The three writes, one audit row each, get ids 1, 2 and 3 in call order.
        Assert.Equal(new[] { 1, 2, 3 }, all!.Select(a => a.Id));
        // Filtering by the Role module drops the department insert and keeps the role's Insert and
        // Delete.
        Assert.Equal(new[] { "Insert", "Delete" }, roles!.Select(a => a.ActionType));
        Assert.All(roles!, a => Assert.Equal("Role", a.ModuleName));
    }

    [Fact]
    public async Task Requests_past_the_limit_get_429_and_cross_origin_calls_are_allowed()
    {
        // With PermitLimit 2, the first two requests get through and the third is refused.
        using var factory = new ApiFactory(new() { ["RateLimitSettings:PermitLimit"] = "2" });
        var client = factory.CreateClient();
        var request = new HttpRequestMessage(HttpMethod.Get, "api/Department/getAll");
        // None of these requests has a token, yet the third answers 429 rather than 401, so the
        // limit applies before authentication. Only the first request carries an Origin header,
        // and it still gets the wildcard allow-origin header.
        request.Headers.Add("Origin", "http://example.test");

        var first = await client.SendAsync(request);
        await client.GetAsync("api/Department/getAll");
        var third = await client.GetAsync("api/Department/getAll");

        Assert.Equal("*", first.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal(HttpStatusCode.TooManyRequests, third.StatusCode);
        Assert.StartsWith("Too many requests.", await third.Content.ReadAsStringAsync());
    }
}

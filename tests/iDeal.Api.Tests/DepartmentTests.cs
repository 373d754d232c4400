/*
 * Covers the department endpoints end to end: listing, reading by id, insert, update, and the
 * audit rows each change writes. Tests seed the Dept store with WriteRows before signing in, call
 * the API with a signed-in client, and read the stores back with ReadRows to check what was saved.
 * A department whose Status is "2" counts as deleted, so it is hidden from both the list and the
 * by-id read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Tests;

public class DepartmentTests
{
    /// <summary>
    /// Builds one stored Dept row with an empty EmailId and NXForms and a pipe-separated Forms
    /// value. Status is passed as text, the form every attribute takes in the store.
    /// </summary>
    private static XElement Dept(int id, string name, string status) =>
        new("Row", new XAttribute("DeptId", id), new XAttribute("Name", name), new XAttribute("Status", status),
            new XAttribute("EmailId", ""), new XAttribute("Forms", "A|B"), new XAttribute("NXForms", ""));

    [Fact]
    public async Task Stored_departments_are_listed_and_read_without_deleted_ones()
    {
        using var factory = new ApiFactory();
        factory.WriteRows("Dept", Dept(1, "Finance", "1"), Dept(2, "Closed", "2"), Dept(3, "Risk", "1"));
        var client = await factory.SignedInClientAsync();

        var all = await client.GetFromJsonAsync<List<DepartmentDto>>("api/Department/getAll");
        var one = await client.GetFromJsonAsync<DepartmentDto>("api/Department/getById/3");
        // Id 2 is in the store but has Status 2, so it answers 404 with the department-specific
        // message rather than the generic one.
        var deleted = await client.GetAsync("api/Department/getById/2");

        // The list keeps the stored order and drops the deleted row, leaving Finance (1) and Risk
        // (3).
        Assert.Equal(new[] { "Finance", "Risk" }, all!.Select(d => d.Name));
        Assert.Equal("Risk", one!.Name);
        Assert.Equal(HttpStatusCode.NotFound, deleted.StatusCode);
        Assert.Contains("Department not found.", await deleted.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Unknown_id_gives_404_in_the_asked_language()
    {
        using var factory = new ApiFactory();
        factory.WriteRows("Dept", Dept(1, "Finance", "1"));
        var client = await factory.SignedInClientAsync();

        // An id absent from the store gets the generic not-found message, unlike the deleted row
        // in the previous test.
        var english = await client.GetAsync("api/Department/getById/42");
        var request = new HttpRequestMessage(HttpMethod.Get, "api/Department/getById/42");
        // The language header picks the message resource; the request above, sent without it, gets
        // English.
        request.Headers.Add("language", "fr");
        var french = await client.SendAsync(request);

        Assert.Equal(HttpStatusCode.NotFound, english.StatusCode);
        Assert.Contains("Item not found.", await english.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NotFound, french.StatusCode);
        Assert.Contains("Élément introuvable.", await french.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Without_a_token_the_call_is_refused()
    {
        using var factory = new ApiFactory();
        var response = await factory.CreateClient().GetAsync("api/Department/getAll");
        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Departments_are_inserted_and_updated_with_audit_entries()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();

        // No ids are sent on insert, so the store assigns them: Finance gets 1 and Risk gets 2,
        // which the update of id 2 relies on.
        var first = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Finance", Status = "1", EmailId = "", Forms = "F1|F2", NXForms = "" });
        await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var updated = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 2, Name = "Market Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var all = await client.GetFromJsonAsync<List<DepartmentDto>>("api/Department/getAll");
        Assert.Equal(new[] { "Finance", "Market Risk" }, all!.Select(d => d.Name));
        Assert.Equal("Market Risk", (await client.GetFromJsonAsync<DepartmentDto>("api/Department/getById/2"))!.Name);

        var audit = factory.ReadRows("AuditLog");
        // Each successful write adds one audit row, in call order: two inserts, then one update.
        Assert.Equal(new[] { "Insert", "Insert", "Update" }, audit.Select(a => a.Attribute("ActionType")!.Value));
        Assert.All(audit, a => Assert.Equal("Department", a.Attribute("ModuleName")!.Value));
        Assert.All(audit, a => Assert.Equal("admin", a.Attribute("ActionBy")!.Value));
        Assert.Equal("Department created.", audit[0].Attribute("Comment")!.Value);
        // On insert, Forms is logged as going from null to its value, and the pipes in F1|F2
        // appear as commas in the audit text.
        Assert.Contains("Forms|null|F1,F2", audit[0].Attribute("ActionDetails")!.Value);
        // An update logs only the fields that changed, so renaming Risk to Market Risk records
        // just the Name triple.
        Assert.Equal("Name|Risk|Market Risk", audit[2].Attribute("ActionDetails")!.Value);
        Assert.Equal("Department updated.", audit[2].Attribute("Comment")!.Value);
    }

    [Fact]
    public async Task Inserts_at_the_same_time_get_their_own_ids()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();

        // Eight inserts run at once on one client. Ids 1 to 8 in both Dept and AuditLog show that
        // each insert took its own id and wrote its own audit row, with none lost or repeated.
        await Task.WhenAll(Enumerable.Range(1, 8).Select(i =>
            client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Dept" + i, Status = "1", EmailId = "", Forms = "", NXForms = "" })));

        Assert.Equal(Enumerable.Range(1, 8), factory.ReadRows("Dept").Select(d => (int)d.Attribute("DeptId")!).Order());
        Assert.Equal(Enumerable.Range(1, 8), factory.ReadRows("AuditLog").Select(a => (int)a.Attribute("Id")!).Order());
    }

    [Fact]
    public async Task A_stored_row_that_cannot_be_read_is_an_error_not_an_empty_store()
    {
        using var factory = new ApiFactory();
        // The second row has an empty DeptId and no Status, so it cannot be read as a department.
        factory.WriteRows("Dept", Dept(1, "Finance", "1"), new XElement("Row", new XAttribute("DeptId", ""), new XAttribute("Name", "Draft")));
        var client = await factory.SignedInClientAsync();

        var all = await client.GetAsync("api/Department/getAll");
        var insert = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });

        // Both the read and the insert answer 500 instead of treating the store as empty. The row
        // count staying at 2 shows the insert did not overwrite the store.
        Assert.Equal(HttpStatusCode.InternalServerError, all.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, insert.StatusCode);
        Assert.Equal(2, factory.ReadRows("Dept").Count);
    }

    [Fact]
    public async Task Taken_names_give_409_and_unknown_ids_404()
    {
        using var factory = new ApiFactory();
        factory.WriteRows("Dept", Dept(1, "Finance", "1"), Dept(2, "Risk", "1"));
        var client = await factory.SignedInClientAsync();

        // Name matching ignores case, so FINANCE clashes with the stored Finance.
        var insert = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "FINANCE", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var rename = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 2, Name = "Finance", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        // Saving a department under its own current name is not treated as a clash.
        var keepOwnName = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 2, Name = "Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var unknown = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 9, Name = "Other", Status = "1", EmailId = "", Forms = "", NXForms = "" });

        Assert.Equal(HttpStatusCode.Conflict, insert.StatusCode);
        Assert.Contains("A department with this name already exists.", await insert.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Conflict, rename.StatusCode);
        Assert.Equal(HttpStatusCode.OK, keepOwnName.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        // Only the keepOwnName update is audited; the two conflicts and the 404 write no audit
        // row.
        Assert.Single(factory.ReadRows("AuditLog"));
    }
}

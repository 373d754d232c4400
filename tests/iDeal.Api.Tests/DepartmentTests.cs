using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using iDeal.Api.Common.DTO;

namespace iDeal.Api.Tests;

public class DepartmentTests
{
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
        var deleted = await client.GetAsync("api/Department/getById/2");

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

        var english = await client.GetAsync("api/Department/getById/42");
        var request = new HttpRequestMessage(HttpMethod.Get, "api/Department/getById/42");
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
}

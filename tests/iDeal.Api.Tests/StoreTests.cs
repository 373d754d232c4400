using System.Net;
using System.Net.Http.Json;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using Serilog;

namespace iDeal.Api.Tests;

public class StoreTests
{
    private static async Task SignInAndKeepDepartments(Func<string, Dictionary<string, string?>> settingsFor)
    {
        string repository = ApiFactory.CopyRepository();
        using var factory = new ApiFactory(settingsFor(repository));
        var client = await factory.SignedInClientAsync();

        var insert = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Finance", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var second = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var update = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 2, Name = "Market Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var read = await client.GetFromJsonAsync<DepartmentDto>("api/Department/getById/2");
        var missing = await client.GetAsync("api/Department/getById/9");

        Assert.Equal(HttpStatusCode.OK, insert.StatusCode);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Market Risk", read!.Name);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Directory.Delete(repository, true);
    }

    [Fact]
    public Task Json_store_signs_in_and_keeps_departments() =>
        SignInAndKeepDepartments(repository => new() { ["SourceType"] = "Json" });

    [Fact]
    public Task Sqlite_store_signs_in_and_keeps_departments() =>
        SignInAndKeepDepartments(repository => new() { ["SourceType"] = "Sqlite", ["ConnectionString"] = ApiFactory.CreateSqliteDatabase(repository) });

    private static async Task StoreRules(Func<string, IDataContext<Dept>> depts, Func<string, IDataContext<ResetPassReq>> requests)
    {
        string repository = ApiFactory.CopyRepository();
        try
        {
            var deptContext = depts(repository);
            var requestContext = requests(repository);
            await deptContext.AppendAsync(new Dept { DeptId = 4, Name = "Finance", Status = "1" });
            await deptContext.AppendAsync(new Dept { DeptId = 7, Name = "Risk", Status = "1" });
            await requestContext.AppendAsync(new ResetPassReq { Id = 1, LoginId = "alice", IsApproved = true });
            await requestContext.AppendAsync(new ResetPassReq { Id = 2, LoginId = "alice", IsApproved = false });

            Assert.True(await deptContext.UpdateAsync(new Dept { DeptId = 7, Name = "Market Risk", Status = "1" }, "DeptId"));
            Assert.Equal("Market Risk", (await deptContext.GetByIdAsync(7, "DeptId"))!.Name);
            Assert.Equal("Finance", (await deptContext.GetByIdAsync(4, "DeptId"))!.Name);
            Assert.Empty(await deptContext.GetByAttributeAsync("Name", "Treasury"));
            Assert.Empty(await deptContext.GetByAttributesAsync(new() { ["Name"] = "Risk", ["Status"] = "1" }));
            await Assert.ThrowsAsync<ItemNotFoundException>(() => deptContext.GetByIdAsync(5, "DeptId"));

            var request = await requestContext.GetByIdAsync(2, "Id");
            request!.IsApproved = true;
            Assert.True(await requestContext.UpdateAsync(request, "Id"));
            Assert.Equal(new[] { true, true }, (await requestContext.GetByAttributeAsync("LoginId", "alice")).Select(r => r.IsApproved));
        }
        finally
        {
            Directory.Delete(repository, true);
        }
    }

    [Fact]
    public Task Json_store_rules() => StoreRules(
        repository => new JsonContext<Dept>(Log.Logger, ApiFactory.ConfigurationFor(repository)),
        repository => new JsonContext<ResetPassReq>(Log.Logger, ApiFactory.ConfigurationFor(repository)));

    [Fact]
    public Task Sqlite_store_rules()
    {
        string? connectionString = null;
        return StoreRules(
            repository => new SqliteContext<Dept>(Log.Logger, connectionString = ApiFactory.CreateSqliteDatabase(repository)),
            repository => new SqliteContext<ResetPassReq>(Log.Logger, connectionString!));
    }
}

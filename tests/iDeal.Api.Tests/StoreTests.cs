/*
 * Runs the same checks against the two storage back ends, JSON and SQLite, so that both are held
 * to one behaviour. Each fact builds its own ApiFactory inside a using block. It then either
 * drives the department endpoints through a signed-in HttpClient, or builds JsonContext or
 * SqliteContext directly from the factory's configuration or a connection string from
 * CreateSqliteDatabase. The two private helpers hold all the assertions, and the facts only choose
 * the store.
 */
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
    /// <summary>
    /// Drives insert, update and read over HTTP. The update and both reads address departments by
    /// fixed id, so the test relies on id 2 existing after the two inserts and on id 9 not existing
    /// in the store the factory starts from.
    /// </summary>
    private static async Task SignInAndKeepDepartments(ApiFactory factory)
    {
        var client = await factory.SignedInClientAsync();

        var insert = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Finance", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var second = await client.PostAsJsonAsync("api/Department/insert", new DepartmentDto { Name = "Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var update = await client.PutAsJsonAsync("api/Department/update", new DepartmentDto { DeptId = 2, Name = "Market Risk", Status = "1", EmailId = "", Forms = "", NXForms = "" });
        var read = await client.GetFromJsonAsync<DepartmentDto>("api/Department/getById/2");
        // GetAsync is used here instead of GetFromJsonAsync because a 404 is expected, and
        // GetFromJsonAsync throws on a non-success status.
        var missing = await client.GetAsync("api/Department/getById/9");

        Assert.Equal(HttpStatusCode.OK, insert.StatusCode);
        Assert.Equal(HttpStatusCode.OK, second.StatusCode);
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Equal("Market Risk", read!.Name);
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Json_store_signs_in_and_keeps_departments()
    {
        // SourceType is the one setting the two HTTP facts vary; this one runs the API on the JSON
        // store.
        using var factory = new ApiFactory(new() { ["SourceType"] = "Json" });
        await SignInAndKeepDepartments(factory);
    }

    [Fact]
    public async Task Sqlite_store_signs_in_and_keeps_departments()
    {
        using var factory = new ApiFactory(new() { ["SourceType"] = "Sqlite" });
        // CreateSqliteDatabase returns the connection string for a database under RepositoryPath,
        // and it goes into Settings before the helper asks for its first client.
        factory.Settings["ConnectionString"] = ApiFactory.CreateSqliteDatabase(factory.RepositoryPath);
        await SignInAndKeepDepartments(factory);
    }

    /// <summary>
    /// Keeps one store contract for any pair of IDataContext. Rows are appended with explicit ids,
    /// updates and id lookups name the key property as a string, and attribute lookups match exact
    /// values.
    /// </summary>
    private static async Task StoreRules(IDataContext<Dept> deptContext, IDataContext<ResetPassReq> requestContext)
    {
        await deptContext.AppendAsync(new Dept { DeptId = 4, Name = "Finance", Status = "1" });
        await deptContext.AppendAsync(new Dept { DeptId = 7, Name = "Risk", Status = "1" });
        await requestContext.AppendAsync(new ResetPassReq { Id = 1, LoginId = "alice", IsApproved = true });
        await requestContext.AppendAsync(new ResetPassReq { Id = 2, LoginId = "alice", IsApproved = false });

        // The next two reads confirm that updating by DeptId changed only row 7 and left row 4 as
        // it was.
        Assert.True(await deptContext.UpdateAsync(new Dept { DeptId = 7, Name = "Market Risk", Status = "1" }, "DeptId"));
        Assert.Equal("Market Risk", (await deptContext.GetByIdAsync(7, "DeptId"))!.Name);
        Assert.Equal("Finance", (await deptContext.GetByIdAsync(4, "DeptId"))!.Name);
        Assert.Empty(await deptContext.GetByAttributeAsync("Name", "Treasury"));
        // All named attributes must match. Status is still 1, but after the rename no row is named
        // Risk, so the result is empty.
        Assert.Empty(await deptContext.GetByAttributesAsync(new() { ["Name"] = "Risk", ["Status"] = "1" }));
        // A missing id throws ItemNotFoundException, whereas an attribute search with no match
        // returns an empty result.
        await Assert.ThrowsAsync<ItemNotFoundException>(() => deptContext.GetByIdAsync(5, "DeptId"));

        // The object read back is changed and passed to UpdateAsync by Id. The change must
        // persist, so both of alice's requests then read as approved.
        var request = await requestContext.GetByIdAsync(2, "Id");
        request!.IsApproved = true;
        Assert.True(await requestContext.UpdateAsync(request, "Id"));
        Assert.Equal(new[] { true, true }, (await requestContext.GetByAttributeAsync("LoginId", "alice")).Select(r => r.IsApproved));
    }

    [Fact]
    public async Task Json_store_rules()
    {
        using var factory = new ApiFactory();
        await StoreRules(new JsonContext<Dept>(Log.Logger, factory.Configuration), new JsonContext<ResetPassReq>(Log.Logger, factory.Configuration));
    }

    [Fact]
    public async Task Sqlite_store_rules()
    {
        using var factory = new ApiFactory();
        string connectionString = ApiFactory.CreateSqliteDatabase(factory.RepositoryPath);
        await StoreRules(new SqliteContext<Dept>(Log.Logger, connectionString), new SqliteContext<ResetPassReq>(Log.Logger, connectionString));
    }

    /// <summary>
    /// Row shape with a nullable int column; its table is created by hand in the fact below before
    /// the context is built.
    /// </summary>
    public class Reading
    {
        public int Id { get; set; }
        public int? Count { get; set; }
    }

    [Fact]
    public async Task Sqlite_store_reads_nullable_values()
    {
        using var factory = new ApiFactory();
        string connectionString = ApiFactory.CreateSqliteDatabase(factory.RepositoryPath);
        using (var connection = new System.Data.SQLite.SQLiteConnection(connectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // The table takes the class name and property names as its columns, which is what
            // SqliteContext<Reading> is expected to read and write.
            command.CommandText = "CREATE TABLE [Reading] (Id INTEGER, Count INTEGER)";
            command.ExecuteNonQuery();
        }
        var readings = new SqliteContext<Reading>(Log.Logger, connectionString);
        await readings.AppendAsync(new Reading { Id = 1, Count = 5 });
        await readings.AppendAsync(new Reading { Id = 2, Count = null });

        // A NULL column must come back as null and not as 0, both through GetAllAsync and through
        // GetByIdAsync.
        Assert.Equal(new int?[] { 5, null }, (await readings.GetAllAsync()).Select(r => r.Count));
        Assert.Equal(5, (await readings.GetByIdAsync(1, "Id")).Count);
    }
}

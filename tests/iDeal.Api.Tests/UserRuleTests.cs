/*
 * Checks user rules: password history, the shipped validation rule types, a validation rule that
 * names a field the DTO lacks, login id lookup, and what activity records keep for password
 * changes. Most facts drive the API through a signed-in client from ApiFactory. Rule types are
 * checked by calling ValidateDataModel.Validate directly, and FindByLoginId by building
 * UserService on the factory's configuration. Files under DatabasePath are edited before the first
 * client is created and read afterwards to see what was stored.
 */
using System.Net;
using System.Net.Http.Json;
using System.Xml.Linq;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Models;
using iDeal.Api.Services;
using Serilog;

namespace iDeal.Api.Tests;

public class UserRuleTests
{
    [Fact]
    public async Task Only_the_last_five_passwords_are_refused()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();
        // The admin starts at Admin@123, and the loop moves through five new passwords, ending at
        // Pass5.
        string current = "Admin@123";
        foreach (string next in new[] { "Pass1@abc", "Pass2@abc", "Pass3@abc", "Pass4@abc", "Pass5@abc" })
        {
            Assert.Equal(HttpStatusCode.OK, (await client.PutAsJsonAsync("api/User/updatePassword", UserTests.Change(factory, current, next))).StatusCode);
            current = next;
        }

        // Pass1 is among the last five and is refused, while Admin@123 is six back and is
        // accepted. Because the Pass1 attempt fails, the password stays Pass5, so the second call
        // can still give Pass5 as the current password.
        var fifthBack = await client.PutAsJsonAsync("api/User/updatePassword", UserTests.Change(factory, current, "Pass1@abc"));
        var sixthBack = await client.PutAsJsonAsync("api/User/updatePassword", UserTests.Change(factory, current, "Admin@123"));

        Assert.Equal(HttpStatusCode.BadRequest, fifthBack.StatusCode);
        Assert.Equal(HttpStatusCode.OK, sixthBack.StatusCode);
    }

    /// <summary>
    /// Each case gives a value, a rule type number and whether it should pass; the cases put values
    /// on both sides of each type's rule.
    /// </summary>
    [Theory]
    [InlineData("Alice", 1, true)]
    [InlineData(" ", 1, false)]
    [InlineData("0", 1, false)]
    [InlineData("alice.martin@bank.co", 5, true)]
    [InlineData("alice@mail2.bank.technology", 5, true)]
    [InlineData("alice@bank", 5, false)]
    [InlineData("Strong@12", 9, true)]
    [InlineData("weak@1234", 9, false)]
    [InlineData("Short@1", 9, false)]
    [InlineData("alice_m-2.x", 14, true)]
    [InlineData("alice m", 14, false)]
    public void Shipped_rule_types_validate(string value, int type, bool expected)
    {
        // The third argument is 0 for every case.
        Assert.Equal(expected, ValidateDataModel.Validate(value, type, 0));
    }

    [Fact]
    public async Task A_rule_on_an_unknown_field_stops_a_create_but_not_an_update()
    {
        using var factory = new ApiFactory();
        // The same rule for PropPubStrFax is added under both UserCreate and UserEdit, and the
        // file is saved before the first client is created.
        var rules = XDocument.Load(factory.DatabasePath + "XML_ValidateMaster.xml");
        foreach (string menu in new[] { "UserCreate", "UserEdit" })
        {
            rules.Root!.Add(new XElement("Row", new XAttribute("Menu", menu), new XAttribute("ControlName", "PropPubStrFax"),
                new XAttribute("ValidateType", 1), new XAttribute("Length", 0), new XAttribute("ErrorMsg", "Fax"), new XAttribute("Active", "True")));
        }
        rules.Save(factory.DatabasePath + "XML_ValidateMaster.xml");
        var client = await factory.SignedInClientAsync();
        // The DTO repeats the admin's id and login. The create is refused for the field mapping
        // named in the rule, while the update with the same rule present succeeds.
        var user = new UserDto
        {
            UserId = 1, Name = Client.Hybrid(factory.RepositoryPath, "Admin"), EmailId = Client.Hybrid(factory.RepositoryPath, "admin@ideal.test"),
            LoginId = Client.Hybrid(factory.RepositoryPath, "admin"), Password = Client.Hybrid(factory.RepositoryPath, "Admin@123"), RoleId = 1
        };

        var create = await client.PostAsJsonAsync("api/User/insert", user);
        var update = await client.PutAsJsonAsync("api/User/update", user);

        Assert.Equal(HttpStatusCode.BadRequest, create.StatusCode);
        Assert.Contains("Invalid field mapping: PropPubStrFax", await create.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
    }

    [Fact]
    public async Task FindByLoginId_gives_the_one_live_user_none_or_throws_for_several()
    {
        using var factory = new ApiFactory();
        // Rows are written straight into the User store: alice has a status 2 row and a status 1
        // row, and bob appears twice with different letter case.
        XElement Row(int id, string loginId, string status) =>
            new("Row", new XAttribute("UserId", id), new XAttribute("LoginId", loginId), new XAttribute("Status", status));
        factory.WriteRows("User", Row(1, "alice", "2"), Row(2, "alice", "1"), Row(3, "bob", "1"), Row(4, "BOB", "1"));
        var service = new UserService(Log.Logger, factory.Configuration);

        // Only the status 1 alice row, id 2, is expected back. An unknown login gives null, and
        // bob and BOB together are expected to count as several matches and throw.
        Assert.Equal(2, (await service.FindByLoginId("alice"))!.UserId);
        Assert.Null(await service.FindByLoginId("carol"));
        var several = await Assert.ThrowsAsync<MultipleReturnsException>(() => service.FindByLoginId("bob"));
        Assert.Equal("EXCP_MULTIPLE_USER_SAME_LOGINID", several.Message);
    }

    [Fact]
    public async Task Activity_records_hold_password_changes_without_the_passwords()
    {
        using var factory = new ApiFactory();
        var client = await factory.SignedInClientAsync();
        // One password change by the signed-in admin and one forgotten-password reset, each
        // expected to add one activity row.
        await client.PutAsJsonAsync("api/User/updatePassword", UserTests.Change(factory, "Admin@123", "Changed@123"));
        await factory.CreateClient().PostAsJsonAsync("api/User/forgotPassword", new ForgotPasswordDto
        {
            LoginId = "admin", QuestionId = 1,
            Answer = Client.Hybrid(factory.RepositoryPath, "Blue"), NewPassword = Client.Hybrid(factory.RepositoryPath, "Forgot@123")
        });

        // The raw file is searched as text, so no attribute may hold the passwords in plain form,
        // and the new one not in AES form either.
        string log = File.ReadAllText(factory.DatabasePath + "XML_UserActivity.xml");
        var details = factory.ReadRows("UserActivity").Select(a => a.Attribute("Details")!.Value).ToList();

        Assert.DoesNotContain("Admin@123", log);
        Assert.DoesNotContain("Changed@123", log);
        Assert.DoesNotContain("Forgot@123", log);
        Assert.DoesNotContain(AesEncryption.Encrypt("Changed@123"), log);
        // The first activity row is left out of the comparison; the two password changes must
        // record only masked old and new values.
        Assert.Equal(new[] { "Password|******|******", "Password|******|******" }, details.Skip(1));
    }
}

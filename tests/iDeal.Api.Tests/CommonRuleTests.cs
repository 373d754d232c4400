/*
 * Calls shared helpers directly rather than over HTTP: localized resource lookup, the XML file
 * store, RSA private key export and import, and the hybrid decryption of client messages.
 * ApiFactory supplies the configuration, the database folder and the repository path that these
 * helpers read.
 */
using System.Security.Cryptography;
using iDeal.Api.Common.Exceptions;
using iDeal.Api.Common.Utils;
using iDeal.Api.Data.Access;
using iDeal.Api.Data.Entity;
using iDeal.Api.Models;
using Serilog;

namespace iDeal.Api.Tests;

public class CommonRuleTests
{
    /// <summary>
    /// fr and fr-FR both resolve to French, but fr-CA and an empty language fall back to English.
    /// So a regional French code other than fr-FR does not reach the French text.
    /// </summary>
    [Theory]
    [InlineData("en", "Item not found.")]
    [InlineData("en-US", "Item not found.")]
    [InlineData("fr", "Élément introuvable.")]
    [InlineData("fr-FR", "Élément introuvable.")]
    [InlineData("fr-CA", "Item not found.")]
    [InlineData("", "Item not found.")]
    public void ResourceModel_picks_the_language(string language, string expected)
    {
        Assert.Equal(expected, new ResourceModel(language).GetResourceMessage("EXCP_ITEM_NOT_FOUND"));
    }

    [Fact]
    public void ResourceModel_gives_null_for_an_unknown_key()
    {
        Assert.Null(new ResourceModel("en").GetResourceMessage("NO_SUCH_KEY"));
    }

    [Fact]
    public async Task XmlContext_reads_back_and_updates_what_it_wrote()
    {
        using var factory = new ApiFactory();
        // Each XmlContext gets its own file under the factory's database folder.
        var activities = new XmlContext<UserActivity>(Log.Logger, factory.DatabasePath + "XML_Test.xml");
        var requests = new XmlContext<ResetPassReq>(Log.Logger, factory.DatabasePath + "XML_Req.xml");
        var when = new DateTime(2026, 3, 31, 17, 5, 9);
        await activities.AppendAsync(new UserActivity { Id = 7, DTC = when, UpdatedBy = "admin", UpdatedFor = null, Details = "a|b" });
        await requests.AppendAsync(new ResetPassReq { Id = 3, LoginId = "bob", IsApproved = true });

        var activity = (await activities.GetAllAsync()).Single();
        var request = await requests.GetByIdAsync(3, "Id");

        // A null UpdatedFor reads back as an empty string, so null strings do not survive the
        // round trip. The pipe in Details is kept as written.
        Assert.Equal((7, when, "admin", "", "a|b"), (activity.Id, activity.DTC, activity.UpdatedBy, activity.UpdatedFor, activity.Details));
        Assert.True(request!.IsApproved);
        Assert.Equal("bob", request.LoginId);
        // An id that is not in the file throws ItemNotFoundException instead of returning null.
        await Assert.ThrowsAsync<ItemNotFoundException>(() => requests.GetByIdAsync(4, "Id"));

        request.LoginId = "carol";
        // UpdateAsync is given the key name "id" while GetByIdAsync uses "Id". Both spellings
        // reach the same row, as the read-back of carol shows.
        Assert.True(await requests.UpdateAsync(request, "id"));
        Assert.Equal("carol", (await requests.GetByIdAsync(3, "Id"))!.LoginId);
    }

    [Fact]
    public void An_exported_private_key_is_imported_back_only_under_the_configured_password()
    {
        using var factory = new ApiFactory(new() { ["RsaKeyPassword"] = "first-key-password" });
        string exported = new RsaEncryption(Log.Logger, factory.Configuration).ExportPrivateKey();
        var same = new RsaEncryption(Log.Logger, factory.Configuration);
        // The setting changes only after exported and same are built, so only other is created
        // under the second password, and its import must throw.
        factory.Settings["RsaKeyPassword"] = "second-key-password";
        var other = new RsaEncryption(Log.Logger, factory.Configuration);

        same.ImportEncryptedPrivateKey(exported);
        Assert.ThrowsAny<CryptographicException>(() => other.ImportEncryptedPrivateKey(exported));
    }

    [Fact]
    public void MixEncryptDecrypt_reads_what_a_client_encrypted_and_refuses_other_forms()
    {
        using var factory = new ApiFactory();
        var configuration = factory.Configuration;
        // Client.Hybrid builds a message from the text the way a client would, and decrypting it
        // must give the text back.
        string message = Client.Hybrid(factory.RepositoryPath, "Secret@123");

        Assert.Equal("Secret@123", MixEncryptDecrypt.DecryptMixedEncryption(message, configuration, Log.Logger));
        // Text with no separator fails as a format error, while an empty string fails as a
        // null-value error, so the two cases throw different exceptions.
        Assert.Throws<InvalidFormatException>(() => MixEncryptDecrypt.DecryptMixedEncryption("no-separator", configuration, Log.Logger));
        Assert.Throws<NullValueException>(() => MixEncryptDecrypt.DecryptMixedEncryption("", configuration, Log.Logger));
    }
}

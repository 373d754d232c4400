using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using iDeal.Api.Common.DTO;
using iDeal.Api.Common.Utils;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace iDeal.Api.Tests;

/// <summary>
/// Hosts the real Program on a temporary copy of src/Repository, with optional extra settings.
/// The host starts at the first client, so a test may also use only the copy and the settings.
/// </summary>
public class ApiFactory : WebApplicationFactory<Program>
{
    public string RepositoryPath { get; } = CopyRepository();
    public string DatabasePath => Path.Combine(RepositoryPath, "Database") + "/";
    /// <summary>The host's settings; they may change until the first client is made.</summary>
    public Dictionary<string, string?> Settings { get; }

    public ApiFactory(Dictionary<string, string?>? settings = null)
    {
        Settings = new Dictionary<string, string?>
        {
            ["RepositoryPath"] = RepositoryPath,
            ["XmlDataBasePath"] = "Database/",
        };
        foreach (var setting in settings ?? new())
        {
            Settings[setting.Key] = setting.Value;
        }
    }

    /// <summary>The factory's settings, for calling the models and stores directly.</summary>
    public IConfiguration Configuration => new ConfigurationBuilder().AddInMemoryCollection(Settings).Build();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(Settings));
    }

    private static string CopyRepository()
    {
        string target = Path.Combine(Path.GetTempPath(), "ideal-tests-" + Guid.NewGuid().ToString("N"));
        string source = Path.Combine(AppContext.BaseDirectory, "Repository");
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            string destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination);
        }
        return target;
    }

    /// <summary>Creates a Sqlite database from the shipped schema; gives its connection string.</summary>
    public static string CreateSqliteDatabase(string repositoryPath)
    {
        string connectionString = "Data Source=" + Path.Combine(repositoryPath, "ideal.db");
        using var connection = new System.Data.SQLite.SQLiteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(repositoryPath, "Sqlite.sql"));
        command.ExecuteNonQuery();
        return connectionString;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (Directory.Exists(RepositoryPath))
        {
            Directory.Delete(RepositoryPath, true);
        }
    }

    public async Task<TokenDto> LoginAsync(HttpClient client, string loginId = "admin", string password = "Admin@123")
    {
        var response = await client.PostAsJsonAsync("api/Authentication/login", new { loginId, password });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<TokenDto>())!;
    }

    /// <summary>A client signed in as the given user.</summary>
    public async Task<HttpClient> SignedInClientAsync(string loginId = "admin", string password = "Admin@123")
    {
        var client = CreateClient();
        var token = await LoginAsync(client, loginId, password);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        return client;
    }

    /// <summary>Writes rows into a store file of the temporary repository.</summary>
    public void WriteRows(string entity, params XElement[] rows)
    {
        new XDocument(new XElement("Document", rows)).Save(DatabasePath + "XML_" + entity + ".xml");
    }

    public List<XElement> ReadRows(string entity)
    {
        return XDocument.Load(DatabasePath + "XML_" + entity + ".xml").Descendants("Row").ToList();
    }
}

/// <summary>
/// What a client does: AES with its own passphrase k, and k under the server's public key.
/// </summary>
public static class Client
{
    public const string Passphrase = "client-passphrase-0123456789-abcdef";

    public static string MixKey(string repositoryPath, string passphrase = Passphrase)
    {
        var row = XDocument.Load(Path.Combine(repositoryPath, "IdealKeys.xml")).Descendants("Row").First();
        using var rsa = RSA.Create();
        rsa.FromXmlString(row.Attribute("RsaPublicKey")!.Value);
        return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(passphrase), RSAEncryptionPadding.OaepSHA256));
    }

    public static string Hybrid(string repositoryPath, string text)
    {
        return AesEncryption.Encrypt(text, Passphrase) + "::" + MixKey(repositoryPath);
    }
}

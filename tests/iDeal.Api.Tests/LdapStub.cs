/*
 * Writes the given accounts to a temporary JSON file, starts the Node script server.js with that
 * file, and reads the port the script reports on its first output line. Settings turns that port
 * into the configuration overrides an ApiFactory takes. Dispose stops the process tree and deletes
 * the file, so the stub must be disposed after the factory that uses it.
 */
using System.Diagnostics;
using System.Text.Json;

namespace iDeal.Api.Tests;

/// <summary>
/// Runs the directory stand-in in stubs/ldap on a free loopback port, with the given accounts.
/// </summary>
public sealed class LdapStub : IDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Holds the account list passed to the script; it is deleted in Dispose.
    /// </summary>
    private readonly string _accountsFile = Path.GetTempFileName();
    public int Port { get; }

    public LdapStub(params (string BindName, string Password, string SamAccountName)[] accounts)
    {
        File.WriteAllText(_accountsFile, JsonSerializer.Serialize(new
        {
            baseDN = "dc=ideal,dc=local",
            accounts = accounts.Select(a => new
            {
                bindName = a.BindName,
                password = a.Password,
                attributes = new Dictionary<string, string> { ["objectClass"] = "user", ["objectCategory"] = "person", ["sAMAccountName"] = a.SamAccountName }
            })
        }));
        // Walks up from the test output folder until stubs/ldap/server.js is found. Reaching the
        // root without a match throws.
        string directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "stubs", "ldap", "server.js")))
        {
            directory = Path.GetDirectoryName(directory) ?? throw new FileNotFoundException("stubs/ldap/server.js");
        }
        var start = new ProcessStartInfo("node") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(directory, "stubs", "ldap", "server.js"));
        // Port argument 0 lets the script pick the port, which it then prints.
        start.ArgumentList.Add("0");
        start.ArgumentList.Add(_accountsFile);
        _process = Process.Start(start)!;
        // Blocks until the first output line arrives and parses it as the port; output that is not
        // a number throws here.
        Port = int.Parse(_process.StandardOutput.ReadLine()!);
    }

    /// <summary>
    /// The domain carries the port after a colon, and tests can replace this entry to point at
    /// another port.
    /// </summary>
    public Dictionary<string, string?> Settings(string domain = "127.0.0.1") => new()
    {
        ["AuthOption"] = "1",
        ["LdapSettings:DirectoryDomain"] = $"{domain}:{Port}",
        ["LdapSettings:DirectoryPath"] = "dc=ideal,dc=local",
        ["LdapSettings:AuthType"] = "Basic",
        ["LdapSettings:UseSecureSocketLayer"] = "false",
    };

    public void Dispose()
    {
        // Kill(true) also ends any child processes before the wait for exit.
        _process.Kill(true);
        _process.WaitForExit();
        _process.Dispose();
        File.Delete(_accountsFile);
    }
}

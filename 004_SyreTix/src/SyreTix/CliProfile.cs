/*
 * Manages a command-line session profile kept as two JSON files: a plain profile and a sibling
 * file holding only protected passwords. WriteTemplate writes a placeholder profile for the user
 * to fill in, and SaveSecrets protects the passwords and writes them to the path from SecretsPath.
 * Load reads the profile, refuses one that carries any password, clears a placeholder proxy
 * username, and then fills the passwords back in from the secrets file. This means SaveSecrets has
 * to run for a profile path before Load can succeed. ReadMasked collects typed passwords while
 * echoing only asterisks.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;

namespace SyreTix;

internal static class CliProfile
{
    /// <summary>
    /// Load and SaveSecrets both use this, so they agree on the secrets file. ChangeExtension
    /// replaces only the last extension, so "acc.json" becomes "acc.secrets.json"; a path with no
    /// extension just gets ".secrets.json" appended.
    /// </summary>
    public static string SecretsPath(string profilePath) => Path.ChangeExtension(profilePath, ".secrets.json");

    public static void WriteTemplate(string path)
    {
        var json = new JsonObject {
            ["profileName"] = "Hesap-01",
            ["computerName"] = Environment.MachineName,
            ["username"] = "OYUN_KULLANICI_ADI",
            ["serverName"] = "SUNUCU_ADI",
            ["characterName"] = "KARAKTER_ADI",
            ["silkroadDirectory"] = "C:\\Program Files (x86)\\SilkroadTR",
            ["divisionIndex"] = 0,
            ["proxy"] = new JsonObject { ["kind"] = "Socks5", ["host"] = "PROXY_HOST", ["port"] = 1080,
                ["username"] = "PROXY_KULLANICI (yoksa null)" },
            ["relogin"] = new JsonObject { ["enabled"] = true, ["baseDelaySeconds"] = 15, ["maxDelaySeconds"] = 600,
                ["maxAttempts"] = 10 },
            ["keepAliveSeconds"] = 10
        };
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(path, json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
    }

    public static SessionProfile Load(string path)
    {
        var profile = System.Text.Json.JsonSerializer.Deserialize<SessionProfile>(File.ReadAllText(path),
            FramedJsonChannel.JsonOptions) ?? throw new InvalidDataException("Profil dosyası boş.");
        // Passwords may appear only in the secrets file, so a profile that holds any of the three
        // is rejected rather than silently ignored.
        if (!string.IsNullOrEmpty(profile.Password) || !string.IsNullOrEmpty(profile.Proxy.Password) ||
            !string.IsNullOrEmpty(profile.SecondaryPassword))
        {
            throw new InvalidDataException("Profil dosyası parola içermemeli; parolalar için 'secrets' komutunu kullanın.");
        }

        var proxy = profile.Proxy;
        // A username that is empty or still contains the template placeholder counts as no
        // username. Profiles whose proxy kind is None are left as they are.
        if (proxy.Kind != ProxyKind.None && proxy.Username is { } u &&
            (u.Length == 0 || u.Contains("PROXY_KULLANICI", StringComparison.Ordinal)))
        {
            proxy = proxy with { Username = null };
        }

        var secretsPath = SecretsPath(path);
        if (!File.Exists(secretsPath))
        {
            throw new FileNotFoundException($"Gizli bilgi dosyası yok: {secretsPath}. Önce: SyreTix secrets --profile \"{path}\"");
        }

        // The secrets file must hold a JSON object; any other top-level value makes AsObject
        // throw.
        var secrets = JsonNode.Parse(File.ReadAllText(secretsPath))!.AsObject();
        string? Secret(string key)
        {
            // A missing key, a JSON null or an empty string yields null. Any other value must be a
            // JSON string, or GetValue throws; it is then unprotected from base64.
            var value = secrets[key]?.GetValue<string>();
            return string.IsNullOrEmpty(value) ? null : SecretProtector.UnprotectFromBase64(value);
        }

        return profile with
        {
            Password = Secret("password") ?? throw new InvalidDataException("Gizli dosyada oyun parolası yok."),
            SecondaryPassword = Secret("secondaryPassword"),
            Proxy = proxy with { Password = proxy.HasCredentials ? Secret("proxyPassword") : null }
        };
    }

    public static void SaveSecrets(string profilePath, string password, string secondary, string proxyPassword)
    {
        var json = new JsonObject {
            ["protection"] = "Windows DPAPI CurrentUser",
            ["password"] = SecretProtector.ProtectToBase64(password),
            ["secondaryPassword"] = string.IsNullOrEmpty(secondary) ? null : SecretProtector.ProtectToBase64(secondary),
            ["proxyPassword"] = string.IsNullOrEmpty(proxyPassword) ? null : SecretProtector.ProtectToBase64(proxyPassword)
        };
        File.WriteAllText(SecretsPath(profilePath),
            json.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
    }

    public static string ReadMasked(string prompt, bool allowEmpty = false)
    {
        // The prompt repeats until something is entered, unless allowEmpty lets an empty line
        // through.
        while (true)
        {
            Console.Write(prompt);
            var buffer = new StringBuilder();
            while (true)
            {
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter)
                {
                    Console.WriteLine();
                    break;
                }

                if (key.Key == ConsoleKey.Backspace)
                {
                    if (buffer.Length > 0)
                    {
                        buffer.Length--;
                        // Backspace, space, backspace erases the last echoed asterisk on the
                        // console.
                        Console.Write("\b \b");
                    }

                    continue;
                }

                // Other control keys, such as Tab or arrow keys whose KeyChar is '\0', are dropped
                // so they never reach the result.
                if (char.IsControl(key.KeyChar))
                {
                    continue;
                }

                buffer.Append(key.KeyChar);
                Console.Write('*');
            }

            if (buffer.Length > 0 || allowEmpty)
            {
                return buffer.ToString();
            }

            Console.WriteLine("Boş bırakılamaz.");
        }
    }
}

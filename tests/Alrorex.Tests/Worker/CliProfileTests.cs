using System.Text.Json.Nodes;
using SyreTix;
using Xunit;

namespace Alrorex.Tests.Worker;

public class CliProfileTests
{
    [Fact]
    public void TemplateThenSecretsThenLoadGivesThePasswordsBack()
    {
        var dir = Directory.CreateTempSubdirectory("alrorex-cli-").FullName;
        var path = Path.Combine(dir, "hesap.json");
        CliProfile.WriteTemplate(path);
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        json["proxy"]!["username"] = "vekil";
        File.WriteAllText(path, json.ToJsonString());

        CliProfile.SaveSecrets(path, "parola1", "ikinci", "vekil-parola");
        var profile = CliProfile.Load(path);

        Assert.Equal(("Hesap-01", "parola1", "ikinci", "vekil-parola"),
            (profile.ProfileName, profile.Password, profile.SecondaryPassword, profile.Proxy.Password));
        Assert.DoesNotContain("parola1", File.ReadAllText(CliProfile.SecretsPath(path)));
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public void AProfileFileHoldingAPasswordIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("alrorex-cli-").FullName;
        var path = Path.Combine(dir, "hesap.json");
        CliProfile.WriteTemplate(path);
        var json = JsonNode.Parse(File.ReadAllText(path))!;
        json["password"] = "parola1";
        File.WriteAllText(path, json.ToJsonString());
        CliProfile.SaveSecrets(path, "parola1", "", "");

        var refused = Assert.Throws<InvalidDataException>(() => CliProfile.Load(path));

        Assert.Contains("parola içermemeli", refused.Message);
        Directory.Delete(dir, recursive: true);
    }

    [Fact]
    public async Task RunWithoutTheSecretsFilePrintsTheMessageAndFails()
    {
        var dir = Directory.CreateTempSubdirectory("alrorex-cli-").FullName;
        var path = Path.Combine(dir, "hesap.json");
        CliProfile.WriteTemplate(path);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        int code;
        try { code = await Cli.Main(["run", "--profile", path]); }
        finally { Console.SetOut(console); }

        Assert.NotEqual(0, code);
        Assert.Contains($"Gizli bilgi dosyası yok: {CliProfile.SecretsPath(path)}", output.ToString());
        Directory.Delete(dir, recursive: true);
    }
}

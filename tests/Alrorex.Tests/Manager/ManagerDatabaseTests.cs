using Alrorex.Shared;
using Microsoft.Data.Sqlite;
using TallaRa.Data;
using TallaRa.ViewModels;
using Xunit;

namespace Alrorex.Tests.Manager;

public class ManagerDatabaseTests
{
    [Fact]
    public void KeepsProfileSettingsHistoryAndProxyAssignmentAcrossReopen()
    {
        var dir = Path.Combine(Path.GetTempPath(), "alrorex-manager-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(dir, "manager.db");
        try
        {
            var db = new ManagerDatabase(path);
            var profile = new ProfileRecord
            {
                Name = "Hesap-01", Username = "oyuncu", ServerName = "Sunucu", CharacterName = "Kahraman",
                PasswordProtected = SecretProtector.Protect("oyun-parolasi"),
            };
            db.UpsertProfile(profile);
            // Two saves for one profile: the second becomes current and the first moves into
            // history.
            db.SaveBotSettingsJson(profile.Id, """{"pickup":{"enabled":false}}""");
            db.SaveBotSettingsJson(profile.Id, """{"pickup":{"enabled":true}}""");
            var store = new ProxyLibraryStore(db);
            var entry = store.Add(new ProxyDraft
            {
                Protocol = ProxyProtocol.Socks5, Host = "proxy.example", Port = "1080",
                Username = "pu", Password = "proxy-parolasi", NoCredentials = false,
            }).Entry!;
            Assert.True(store.Assign(profile.Id, entry.Id).Ok);

            // A new instance on the same file checks what was persisted, not state held in memory.
            var reopened = new ManagerDatabase(path);
            var loaded = reopened.GetProfile(profile.Id)!;
            var session = loaded.ToSessionProfile("PC");
            Assert.Equal("oyun-parolasi", session.Password);
            Assert.Equal(ProxyKind.Socks5, session.Proxy.Kind);
            // The port typed as the string "1080" comes back as the integer 1080.
            Assert.Equal(("proxy.example", 1080, "pu", "proxy-parolasi"),
                (session.Proxy.Host, session.Proxy.Port, session.Proxy.Username, session.Proxy.Password));
            Assert.Contains("true", reopened.GetBotSettingsJson(profile.Id));
            var history = Assert.Single(reopened.GetBotSettingsHistory(profile.Id));
            Assert.Contains("false", reopened.GetBotSettingsHistoryJson(profile.Id, history.Id));
            var link = new ProxyLibraryStore(reopened).LinkOf(loaded);
            Assert.Equal((ProxyLinkKind.Linked, entry.Id), (link.Kind, link.Entry.Id));
        }
        finally
        {
            // Pooled connections hold the file open. Without clearing them, deleting the directory
            // can fail.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void TheAccountPanelRefusesAProfileNameAlreadyInUse()
    {
        var dir = Path.Combine(Path.GetTempPath(), "alrorex-manager-" + Guid.NewGuid().ToString("N"));
        try
        {
            var db = new ManagerDatabase(Path.Combine(dir, "manager.db"));
            ProfileRecord Stored(string name)
            {
                var p = new ProfileRecord
                {
                    Name = name, ComputerId = Guid.NewGuid(), Username = "oyuncu", ServerName = "Sunucu", CharacterName = "Kahraman",
                    PasswordProtected = SecretProtector.Protect("parola"),
                };
                db.UpsertProfile(p);
                return p;
            }
            Stored("Hesap-01");
            var panel = new AccountEditViewModel(new AccountPanelServices(db, null!));
            panel.Load(new AccountRowViewModel(Stored("Hesap-02"), "PC"));

            // The new name belongs to the other stored profile.
            panel.ProfileName = "Hesap-01";

            // SaveForSwitch returns the bare error, and Message adds the "Kaydedilmedi: " prefix.
            Assert.Equal("Bu profil adı zaten kullanılıyor.", panel.SaveForSwitch());
            Assert.Equal("Kaydedilmedi: Bu profil adı zaten kullanılıyor.", panel.Message);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, recursive: true);
        }
    }
}

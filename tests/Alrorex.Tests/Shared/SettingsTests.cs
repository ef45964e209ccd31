using Alrorex.Shared.Bot;
using Xunit;

namespace Alrorex.Tests.Shared;

public class SettingsTests
{
    [Fact]
    public void BotSettingsSurviveAJsonRoundTrip()
    {
        var settings = new BotSettings();
        settings.Training.Enabled = true;
        settings.Training.Areas.Add(new TrainingArea
        {
            Name = "Alan", Region = 24744, X = 10, Y = 20, Shape = AreaShape.Polygon,
            Polygon = [new() { X = 0, Y = 0 }, new() { X = 40, Y = 0 }, new() { X = 0, Y = 40 }],
        });
        settings.Training.ActiveIndex = 0;
        settings.Training.RouteFromTown = settings.Training.RouteOnStartInTown = false;
        settings.Return.HpPotionsLow = true;
        settings.Return.HpPotionsMin = 20;
        settings.Scrolls.Rules.Add(new ScrollRule { ItemId = 7, Name = "Scroll" });
        settings.Party.Matching.Purpose = PartyPurpose.JobQuest;

        var json = settings.ToJson();
        Assert.Contains("\"shape\":\"Polygon\"", json);
        Assert.True(BotSettings.TryFromJson(json, out var back, out var error), error);
        Assert.Equal(json, back.ToJson());
        Assert.True(back.Training.Areas[0].UsesPolygon);
        Assert.Equal(Array.Empty<string>(), back.Validate());

    }

    [Theory]
    [InlineData("active", "etkin alan seçilmedi")]
    [InlineData("matching", "Parti eşleştirme: ilan başlığı boş")]
    [InlineData("devil", "Devil's Spirit")]
    [InlineData("scroll", "Scrollar: eşya kimliği olmayan")]
    [InlineData("polygon", "kenarları kesişiyor")]
    public void ValidateReportsABrokenSection(string broken, string expected)
    {
        var settings = new BotSettings();
        switch (broken)
        {
            case "active": settings.Training.Enabled = true; break;
            case "matching": settings.Party.Matching.AutoForm = true; break;
            case "devil": settings.DevilSpirit.Enabled = true; break;
            case "scroll": settings.Scrolls.Rules.Add(new ScrollRule()); break;
            case "polygon":
                settings.Training.Areas.Add(new TrainingArea
                {
                    Name = "Kelebek", Shape = AreaShape.Polygon,
                    Polygon = [new() { X = 0, Y = 0 }, new() { X = 20, Y = 0 }, new() { X = 0, Y = 10 }, new() { X = 10, Y = 10 }],
                });
                break;
        }
        Assert.Contains(settings.Validate(), e => e.Contains(expected, StringComparison.Ordinal));
    }

    [Theory]
    [InlineData(ConditionSubject.ItemCount, "", ConditionActionKind.Notify, "x", "eşya adı gerekli")]
    [InlineData(ConditionSubject.DistanceToPoint, "abc", ConditionActionKind.Notify, "x", "\"X,Y\" biçiminde")]
    [InlineData(ConditionSubject.TimeOfDay, "", ConditionActionKind.Wait, "50", "'Bekle' süresi")]
    [InlineData(ConditionSubject.HpPercent, "", ConditionActionKind.SwitchProfile, "Yok", "profil ayarlara gömülü değil")]
    public void ConditionRuleValidationNamesTheProblem(ConditionSubject subject, string argument,
        ConditionActionKind action, string actionArgument, string expected)
    {
        var conditions = new ConditionSettings();
        var rule = new ConditionRule
        {
            If = [new ConditionClause { Subject = subject, Op = CompareOp.Ge, Value = 10, Argument = argument }],
            Then = [new ConditionAction { Kind = action, Argument = actionArgument }],
        };
        var errors = new List<string>();
        conditions.ValidateRule(rule, 0, errors);
        Assert.Contains(errors, e => e.StartsWith("Koşul 1:", StringComparison.Ordinal) && e.Contains(expected, StringComparison.Ordinal));

        var good = rule with
        {
            If = [new ConditionClause { Subject = ConditionSubject.HpPercent, Op = CompareOp.Lt, Value = 30 }],
            Then = [new ConditionAction { Kind = ConditionActionKind.Notify, Argument = "HP düşük" }],
        };
        errors.Clear();
        conditions.ValidateRule(good, 0, errors);
        Assert.Empty(errors);
    }
}

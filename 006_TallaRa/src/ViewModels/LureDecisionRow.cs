namespace TallaRa.ViewModels;

/// <summary>"Son LURE kararları" listesi için ek eşleme. Karar satırıdır; oyuna istek GİTMEZ.</summary>
public sealed record LureDecisionRow(long Id, DateTime Local, string Decision, string Target, string Result, string Tip);

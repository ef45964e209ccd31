namespace TallaRa.Views.Main;

/// <summary>Bir hesabın bot penceresinin durumu: yok, gizli, simge durumunda ya da ekranda.</summary>
public enum BotWindowState { Missing, Hidden, Minimized, Visible }

/// <summary>Pencereye uygulanacak iş: yoksa aç, göster, gizle ya da simge durumundan geri getir.</summary>
public enum BotWindowAction { None, Open, Show, Hide, Restore }

/// <summary>Bir işin pencerede yapılan adımları.</summary>
public enum BotWindowStep { Hide, Show, Restore, Activate }

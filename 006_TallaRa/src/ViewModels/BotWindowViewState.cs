/*
 * A bot window's visibility: hidden, minimized or visible; Hidden is the default.
 */
namespace TallaRa.ViewModels;

public enum BotWindowViewState { Hidden, Minimized, Visible }

/*
 * Three outcomes of a live-send choice; NotRunning is the default value 0.
 */
namespace TallaRa.Services;

public enum LiveSendDecision { NotRunning, Send, ActiveProfileDiffers }

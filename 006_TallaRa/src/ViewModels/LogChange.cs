/*
 * What a log change did: nothing, an addition or an update.
 */
namespace TallaRa.ViewModels;

public enum LogChange { None, Added, Updated }

/*
 * Where a log line came from: worker, agent or manager.
 */
namespace TallaRa.ViewModels;

public enum LogOrigin { Worker, Agent, Manager }

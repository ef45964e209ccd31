/*
 * Outcome of one proxy test step; NotRun is the default value 0.
 */
namespace TallaRa.Services;

public enum ProxyTestStepStatus { NotRun, Passed, NotRequired, Failed }

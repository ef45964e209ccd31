/*
 * Names a computer as Local or Remote; Local is value 0, the default.
 */
namespace TallaRa.Data;

public enum ComputerKind { Local, Remote }

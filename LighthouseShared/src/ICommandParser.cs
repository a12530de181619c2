/*
 * Declares a contract for named, versioned parsers that register or unregister command callbacks
 * and receive messages paired with a screen name.
 */
using System;

namespace LighthouseShared {
  public interface ICommandParser {
    string Name { get; }
    Version Version { get; }
    string Description { get; }
    void RegisterCommand(string command, CommandCallback callback);
    void UnregisterCommand(string command);
    void ParseMessage(string screenname, string message);
  }
}

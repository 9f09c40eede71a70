/*
 * Holds one command for the device: a type, the command text and, optionally, rows of string
 * values; the two-argument constructor leaves Values null.
 */
using System.Collections.Generic;

namespace WPMobileProxy
{
  public class OTGSyncCommand
  {
    public string Type { get; set; }
    public string Command { get; set; }
    public List<List<string>> Values { get; set; }

    public OTGSyncCommand(string AType, string ACommand)
    {
      Type = AType;
      Command = ACommand;
    }

    public OTGSyncCommand(string AType, string ACommand, List<List<string>> AValues)
    {
      Type = AType;
      Command = ACommand;
      Values = AValues;
    }
  }
}

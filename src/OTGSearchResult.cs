/*
 * Wraps a list of string values, keeping the caller's list reference rather than a copy.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace WPMobileProxy
{
  public class OTGSearchResult
  {
    public List<string> Values { get; set; }

    public OTGSearchResult(List<string> AValues)
    {
      Values = AValues;
    }

    
  }
}

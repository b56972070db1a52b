/*
 * Settings bag of export flags and accepted link types that Exporter hands to ExportBuilder. No
 * defaults are set, so AcceptedLinkTypes starts null.
 */
using System.Collections.Generic;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
  public class ExportSettings
    {
      public bool AdditionalFields { get; set; }
      public bool SendLinkedDocuments { get; set; }
      public bool DoNotSendResFiles { get; set; }
      public List<string> AcceptedLinkTypes { get; set; }
      public bool ReplaceInacceptibleSymbols { get; set; }
      public bool IncludeSuperiorResolutions { get; set; }
    }

}

using System.Collections.Generic;
using SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    /// <summary>
    /// Bundles one document with everything linked to it into a single message; every list starts
    /// empty, never null.
    /// </summary>
    public class Message
    {
        public Message()
        {
            Documents = new List<Document>();
            Files = new List<DeloFile>();
            Visas = new List<Visa>();
            Approvals = new List<Approval>();
            Links = new List<Link>();
            Tasks = new List<Task>();
        }

        public List<Document> Documents { get; set; }
        public List<DeloFile> Files { get; set; }
        public List<Visa> Visas { get; set; }
        public List<Approval> Approvals { get; set; }
        public List<Link> Links { get; set; }
        public List<Task> Tasks { get; set; }
    }
}

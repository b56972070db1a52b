/*
 * Holds the documents collected by DALExporter and their related records. The constructor creates
 * every list empty, so a new instance can take Add and AddRange calls at once.
 */
using System.Collections.Generic;
using DAL = SOLDEVO.Briefcase.Common.DAL;

namespace SOLDEVO.Briefcase.WF.DeloExport
{
    public class Message
    {
        public Message()
        {
            Documents = new List<DAL.Document>();
            Files = new List<DAL.DeloFile>();
            Visas = new List<DAL.Visa>();
            Approvals = new List<DAL.Approval>();
            Links = new List<DAL.Link>();
            Tasks = new List<DAL.Task>();
        }

        public List<DAL.Document> Documents { get; set; }
        public List<DAL.DeloFile> Files { get; set; }
        public List<DAL.Visa> Visas { get; set; }
        public List<DAL.Approval> Approvals { get; set; }
        /// <summary>
        /// Receives every link of every added document, including links whose target was skipped
        /// because it was already present.
        /// </summary>
        public List<DAL.Link> Links { get; set; }
        public List<DAL.Task> Tasks { get; set; }
    }
}

// Stand-in for the host document system's API (Briraria.Delo96.Api.Entities), which can't be had here:
// the project card's requisites that EDIT_PRJ sets (added for the activities' example workflow).
using System;

namespace Briraria.Delo96.Api.Entities
{
    public partial class PRJ_RC_Entity
    {
        public DateTime? PLAN_DATE { get; set; }
        public string DUE_PERSON_EXE { get; set; }
    }
}

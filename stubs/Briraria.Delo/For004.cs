// Stand-in for the host document system's API (Briraria.Delo96.Api.Entities), which can't be had here:
// what the briefcase workflows (004) use beyond Api/Entities004.cs.
namespace Briraria.Delo96.Api.Entities
{
    /// <summary>Visa types that are not rows of VISA_TYPE_CL: WithFroms marks a visa request withdrawn from the approver.</summary>
    public enum VisaType { WithFroms = -1 }
}

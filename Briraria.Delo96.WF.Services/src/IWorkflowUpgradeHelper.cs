/*
 * Contract for fetching the workflow Activity of an instance by its Guid.
 */
using System;
using System.Workflow.ComponentModel;

namespace Briraria.Delo96.WF.Services
{
    public interface IWorkflowUpgradeHelper
    {
        Activity GetActivity(Guid instanceID);
    }
}

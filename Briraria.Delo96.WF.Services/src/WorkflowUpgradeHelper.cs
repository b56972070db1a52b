using System;
using System.Workflow.ComponentModel;
using System.Workflow.Activities;
using System.Workflow.Runtime;
using Briraria.Delo96.Api.WF;


namespace Briraria.Delo96.WF.Services
{
    /// <summary>
    /// Lets upgrade code get the root activity of a stored workflow instance by capturing what the
    /// persistence service reports while it loads the instance state.
    /// </summary>
    class WorkflowUpgradeHelper : IWorkflowUpgradeHelper
    {
        private Activity _lastLoadedActivity;
        private readonly object _loadLock = new object();
        private PersistenceService _persistanceService;
        private WorkflowRuntime _workflowRuntime;

        public WorkflowUpgradeHelper(WorkflowRuntime workflowRuntime, PersistenceService persistanceService)
        {
            _workflowRuntime = workflowRuntime;
            _persistanceService = persistanceService;
            _persistanceService.OnWorkflowInstanceStateLoaded += 
                new PersistenceService.WorkflowInstanceStateLoadHandler(SetWorkflowInstanceState);
        }

        private void SetWorkflowInstanceState(Activity loadedActivity)
        {
            _lastLoadedActivity = loadedActivity;
        }

        /// <summary>
        /// GetWorkflow loads the instance when it is not in memory, which raises the state-loaded
        /// event. An instance already in memory does not raise it, so it is unloaded and loaded
        /// again to obtain its state.
        /// </summary>
        public Activity GetActivity(Guid instanceID)
        {
            lock (_loadLock)
            {
                _lastLoadedActivity = null;
                WorkflowInstance instance = _workflowRuntime.GetWorkflow(instanceID);
                if (_lastLoadedActivity == null)
                {
                    instance.Unload();
                    _workflowRuntime.GetWorkflow(instanceID);
                }
                return _lastLoadedActivity;
            }

        }
    }
}

/*
 * Names set as DeloTraceContext.RequestKey to tag trace output; the watcher uses WorkflowHost.
 */
namespace Briraria.Delo96.WF.Services
{
	internal static class TraceRequestKey
	{
		public const string WorkflowHost = "WorkflowHost";
		public const string DeloService = "DeloService";
		public const string WorkflowInstance = "WorkflowInstance";
	}
}

/*
 * Checks that the workflow runtime can create each of six workflow types and that every rule
 * condition in them and in SendEmailActivity can be evaluated. Evaluate walks each created
 * definition depth-first, reading every set binding and evaluating each rule condition reference,
 * and returns how many conditions it met. The test then compares the total with a fixed count.
 */
using System;
using System.Collections.Generic;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Workflow.ComponentModel;
using System.Workflow.Runtime;
using NUnit.Framework;
using SOLDEVO.Briefcase.WF;

namespace SOLDEVO.Briefcase.Tests.WF004
{
    /// <summary>The six briefcase workflows as the engine creates them: their bindings resolve and their rule conditions are in their .rules resources.</summary>
    [TestFixture]
    public class WorkflowCreationTests
    {
        [Test]
        public void EngineCreatesEachWorkflow_AndEveryRuleConditionResolves()
        {
            var types = new[] { typeof(DataFileNotificationSinkWorkflow), typeof(EmailProcessingWorkflow), typeof(InquiryProcessingOfChiefWorkflow),
                                typeof(RequestCreateWorkflow), typeof(CleaningWorkflow), typeof(EntityExportWorkflow) };
            int conditions = 0;
            using (var runtime = new WorkflowRuntime())
            {
                foreach (var type in types)
                {
                    // GetWorkflowDefinition returns the root activity tree; it must be an instance
                    // of the requested type.
                    var root = runtime.CreateWorkflow(type, new Dictionary<string, object>(), Guid.NewGuid()).GetWorkflowDefinition();
                    Assert.IsInstanceOf(type, root);
                    conditions += Evaluate(root);
                }
            }
            conditions += Evaluate(new SOLDEVO.Briefcase.WF.Activities.SendEmailActivity());
            // 20 is the total number of rule conditions across the six workflows and
            // SendEmailActivity; adding or removing a condition changes it.
            Assert.AreEqual(20, conditions);
        }

        // Resolves each bound property and evaluates each rule condition in the tree; members that are still
        // null at creation may stop an expression (NullReferenceException), but a missing condition, member or
        // bound activity must not.
        private static int Evaluate(Activity activity)
        {
            // Public static fields, inherited ones included through FlattenHierarchy, are where
            // dependency properties are declared; reading each bound one resolves its binding
            // path.
            foreach (var field in activity.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy))
            {
                var dp = field.GetValue(null) as DependencyProperty;
                if (dp != null && activity.IsBindingSet(dp)) activity.GetValue(dp);
            }
            // Call and event activities keep their argument bindings in ParameterBindings rather
            // than in dependency properties, so those are resolved separately.
            var parameters = (activity as CallExternalMethodActivity)?.ParameterBindings ?? (activity as HandleExternalEventActivity)?.ParameterBindings;
            if (parameters != null)
                foreach (var binding in parameters)
                    if (binding.IsBindingSet(WorkflowParameterBinding.ValueProperty)) binding.GetValue(WorkflowParameterBinding.ValueProperty);
            var count = 0;
            var condition = (activity as IfElseBranchActivity)?.Condition ?? (activity as WhileActivity)?.Condition;
            if (condition is RuleConditionReference)
            {
                count++;
                // A NullReferenceException from members still unset is tolerated; any other
                // exception, such as an unresolved condition name, fails the test.
                try { condition.Evaluate(activity, null); }
                catch (NullReferenceException) { }
            }
            var composite = activity as CompositeActivity;
            if (composite != null)
                foreach (var child in composite.Activities) count += Evaluate(child);
            return count;
        }
    }
}

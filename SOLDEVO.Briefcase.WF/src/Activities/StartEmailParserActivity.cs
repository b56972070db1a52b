/*
 * Looks up a workflow process configuration by process type name and library ISN through
 * IDeloApi.Search. If at least one configuration is found, it starts a workflow instance from the
 * first match by calling Execute with ADD_WF_INSTANCE. LibId, ProcessTypeName and ProcessParams
 * feed the search criteria and the command arguments, and Result reports the outcome to the
 * parent. Search writes its return value into ProcessConfigList through a binding, and both the
 * branch condition and the instance command read that list, so the search must run before them.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel.Design;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using System.Collections.Generic;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using log4net;
using SOLDEVO.Briefcase.Common;

namespace SOLDEVO.Briefcase.WF.Activities
{
  /// <summary>
  /// Runs SetResultFalse, then ProcessConfigSearch, then the ProcessConfigExists branch, so Result
  /// stays false unless a matching config is found and ADD_WF_INSTANCE is called.
  /// </summary>
  [Designer(typeof(ActivityDesigner))]
  public class StartEmailParserActivity : SequenceActivity
  {
    private static ILog Logger = LogManager.GetLogger(typeof(SendCollisionActivity));

    /// <summary>
    /// LibId, ProcessTypeName and ProcessParams are dependency properties so a parent workflow can
    /// bind them. They are read only inside the MethodInvoking handlers, after the bound values are
    /// in place.
    /// </summary>
    public static readonly DependencyProperty LibIdProperty =
           DependencyProperty.Register("LibId", typeof(int), typeof(StartEmailParserActivity));
    public static readonly DependencyProperty ProcessTypeNameProperty =
      DependencyProperty.Register("ProcessTypeName", typeof(string), typeof(StartEmailParserActivity));
    public static readonly DependencyProperty ProcessParamsProperty =
      DependencyProperty.Register("ProcessParams", typeof(string), typeof(StartEmailParserActivity));
    public static readonly DependencyProperty ResultProperty =
      DependencyProperty.Register("Result", typeof(bool), typeof(StartEmailParserActivity)); 
    /// <summary>
    /// The Search return-value binding set up in InitializeComponent writes this field. It must
    /// stay public with this exact name, since the binding finds it by the path ProcessConfigList.
    /// </summary>
    public List<WF_PROCESS_CONFIG_Entity> ProcessConfigList = null;
    /// <summary>
    /// When set, this directory and its contents are deleted after a successful start; on the false
    /// path it is left in place.
    /// </summary>
    public string tempPath = null;

    private CodeActivity SetResultTrue;
    private CodeActivity SetResultFalse;
    private CallExternalMethodActivity Add_WF_Instance;
    private IfElseBranchActivity ifProcessConfigExists;
    private CallExternalMethodActivity ProcessConfigSearch;
    private IfElseActivity ProcessConfigExists;

    public StartEmailParserActivity()
    {
      InitializeComponent();
      // Result defaults to false here, and SetResultFalse resets it again at the start of each
      // run.
      this.Result = false;
      // Bound properties are not yet set during construction, so this logs the name as it stands
      // at that point.
      Logger.Debug("Starting process: " + this.ProcessTypeName);
    }
    private void ProcessConfigSearch_MethodInvoking(object sender, EventArgs e)
    {
      var args = new SearchArguments();
      // Names the entity type the search returns, matching the WF_PROCESS_CONFIG_Entity list it is
      // bound to.
      args.Result = "WF_PROCESS_CONFIG";
      // condition у LIB должен быть таким
      args.Criteria.Add("WF_PROCESS_CONFIG.WF_PROCESS_TYPE.PROCESS_TYPE_NAME", this.ProcessTypeName);
      // Both criteria must match: the process type name and the library ISN, passed as text.
      args.Criteria.Add("WF_PROCESS_CONFIG.WF_PROCESS_TYPE.ISN_LIBRARY", this.LibId.ToString());
      (sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
    }
    private void ifProcessConfigExists_CodeCondition(object sender, ConditionalEventArgs e)
    {
      // ProcessConfigList is filled by the Search return-value binding. If the search did not set
      // it, this line throws rather than taking the false path.
      e.Result = (this.ProcessConfigList.Count > 0);
    }
    private void ADD_WF_INSTANCE_MethodInvoking(object sender, EventArgs e)
    {
      // Only the first matching config is used when several match. The arguments go as alternating
      // name/value pairs, and aObjectID is passed as null.
      object[] param = { "aIsnProcessConfig", this.ProcessConfigList[0].ISN_PROCESS_CONFIG
            ,"aMessage", string.Format("Процесс создан автоматически.\n{0}",DateTime.Now)
            , "aObjectID", null
            , "aParams",this.ProcessParams};
      // The command goes through an 'args' binding like the search does, while procName is fixed
      // to ADD_WF_INSTANCE in InitializeComponent.
      var args = new Briraria.Delo.Common.CmdArguments(param);
      (sender as CallExternalMethodActivity).ParameterBindings["args"].Value = args;
    }
    public int LibId
    {
      get
      {
        return ((int)(base.GetValue(StartEmailParserActivity.LibIdProperty)));
      }
      set
      {
        base.SetValue(StartEmailParserActivity.LibIdProperty, value);
      }
    }
    public string ProcessTypeName
    {
      get
      {
        return ((string)(base.GetValue(ProcessTypeNameProperty)));
      }
      set
      {
        base.SetValue(ProcessTypeNameProperty, value);
      }
    }
    public string ProcessParams
    {
      get
      {
        return ((string)(base.GetValue(ProcessParamsProperty)));
      }
      set
      {
         base.SetValue(ProcessParamsProperty, value);
      }
    }
    public bool Result
    {
      get
      {
        return ((bool)(base.GetValue(ResultProperty)));
      }
      set
      {
        base.SetValue(ResultProperty, value);
      }
    }
    /// <summary>
    /// Runs as the first child, so Result is false before the search starts, whatever it held
    /// before.
    /// </summary>
    private void SetResultFalse_ExecuteCode(object sender, EventArgs e)
    {
      this.Result = false;
    }
    private void SetResultTrue_ExecuteCode(object sender, EventArgs e)
    {
      this.Result = true;
      // tempPath is cleared only on the success branch. Failures while deleting it are swallowed
      // so that a true Result is never undone.
      if (tempPath != null)
      {
        try
        {
          SOLDEVO.Briefcase.Common.Utils.DeleteDirectory(tempPath, true);
        }
        catch { }
      }

    }

    /// <summary>
    /// Children are added while CanModifyActivities is true and locked afterwards, and their order
    /// of addition is the order they run. The IfElse has a single branch and no else, so when the
    /// condition is false no child runs and Result keeps the false set by SetResultFalse. The
    /// binding named (ReturnValue) routes the return of the Search call into ProcessConfigList on
    /// this activity.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    private void InitializeComponent()
    {
      this.CanModifyActivities = true;
      WorkflowParameterBinding procNameBinding = new WorkflowParameterBinding();
      CodeCondition processConfigCondition = new CodeCondition();
      ActivityBind processConfigListBind = new ActivityBind();
      WorkflowParameterBinding returnValueBinding = new WorkflowParameterBinding();
      WorkflowParameterBinding argsBinding = new WorkflowParameterBinding();
      this.SetResultTrue = new CodeActivity();
      this.Add_WF_Instance = new CallExternalMethodActivity();
      this.ifProcessConfigExists = new IfElseBranchActivity();
      this.ProcessConfigExists = new IfElseActivity();
      this.ProcessConfigSearch = new CallExternalMethodActivity();
      this.SetResultFalse = new CodeActivity();
      // 
      // SetResultTrue
      // 
      this.SetResultTrue.Name = "SetResultTrue";
      this.SetResultTrue.ExecuteCode += new EventHandler(this.SetResultTrue_ExecuteCode);
      // 
      // Add_WF_Instance
      // 
      this.Add_WF_Instance.InterfaceType = typeof(IDeloApi);
      this.Add_WF_Instance.MethodName = "Execute";
      this.Add_WF_Instance.Name = "Add_WF_Instance";
      procNameBinding.ParameterName = "procName";
      procNameBinding.Value = "ADD_WF_INSTANCE";
      this.Add_WF_Instance.ParameterBindings.Add(procNameBinding);
      this.Add_WF_Instance.MethodInvoking += new EventHandler(this.ADD_WF_INSTANCE_MethodInvoking);
      // 
      // ifProcessConfigExists
      // 
      this.ifProcessConfigExists.Activities.Add(this.Add_WF_Instance);
      this.ifProcessConfigExists.Activities.Add(this.SetResultTrue);
      processConfigCondition.Condition += new EventHandler<ConditionalEventArgs>(this.ifProcessConfigExists_CodeCondition);
      this.ifProcessConfigExists.Condition = processConfigCondition;
      this.ifProcessConfigExists.Name = "ifProcessConfigExists";
      // 
      // ProcessConfigExists
      // 
      this.ProcessConfigExists.Activities.Add(this.ifProcessConfigExists);
      this.ProcessConfigExists.Name = "ProcessConfigExists";
      // 
      // ProcessConfigSearch
      // 
      this.ProcessConfigSearch.InterfaceType = typeof(IDeloApi);
      this.ProcessConfigSearch.MethodName = "Search";
      this.ProcessConfigSearch.Name = "ProcessConfigSearch";
      processConfigListBind.Name = "StartEmailParserActivity";
      processConfigListBind.Path = "ProcessConfigList";
      returnValueBinding.ParameterName = "(ReturnValue)";
      returnValueBinding.SetBinding(WorkflowParameterBinding.ValueProperty, processConfigListBind);
      argsBinding.ParameterName = "args";
      this.ProcessConfigSearch.ParameterBindings.Add(returnValueBinding);
      this.ProcessConfigSearch.ParameterBindings.Add(argsBinding);
      this.ProcessConfigSearch.MethodInvoking += new EventHandler(this.ProcessConfigSearch_MethodInvoking);
      // 
      // SetResultFalse
      // 
      this.SetResultFalse.Name = "SetResultFalse";
      this.SetResultFalse.ExecuteCode += new EventHandler(this.SetResultFalse_ExecuteCode);
      // 
      // StartEmailParserActivity
      // 
      this.Activities.Add(this.SetResultFalse);
      this.Activities.Add(this.ProcessConfigSearch);
      this.Activities.Add(this.ProcessConfigExists);
      this.Name = "StartEmailParserActivity";
      this.CanModifyActivities = false;
    }
  }

}

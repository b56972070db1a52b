/*
 * Runs a notification process as three activities in order: GetEntity fills Entity from EntityRef
 * through bindings, GetEvents loads settings and turns the entity into a list of NotifyItem
 * values, and NotifyAdded runs SendNotification once per pending item, one after another.
 * Settings, entities and Notifies are serializable fields, so they persist with the workflow. The
 * service fields are not persisted and are re-fetched from the provider each time the execution
 * context loads. Each item's Completed flag records progress across reloads.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.ComponentModel.Design;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.Runtime;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.WF.Activities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Activities;
using SOLDEVO.Briefcase.WF.Helpers;
using SOLDEVO.Briefcase.WF.Types.Events;
using log4net;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Util;

namespace SOLDEVO.Briefcase.WF
{
  [Serializable]
  public sealed partial class RequestCreateWorkflow : SequentialWorkflowActivity
  {
    private readonly static ILog Logger = LogManager.GetLogger(typeof(RequestCreateWorkflow));
    /// <summary>
    /// Marked NonSerialized, so these services are not persisted and must be set again in
    /// OnActivityExecutionContextLoad.
    /// </summary>
    [NonSerialized]
    private IDeloApi _iDeloApi;
    [NonSerialized]
    private IDeloService _iDeloService;
    [NonSerialized]
    private CompilerResults _compilerResults;

    private int _isn;
    /// <summary>
    /// Written by LoadSettings; when false, GetEvents returns before extracting events, Notifies
    /// stays null and the replicator gets an empty list.
    /// </summary>
    private bool _proceed;

    private GetEntityActivity GetEntity;
    private SendNotificationActivity SendNotification;
    private ReplicatorActivity NotifyAdded;
    private CodeActivity GetEvents;

    public EntityBaseRef EntityRef;
    public EntityBase Entity;
    public EntityBase Subentity;

    public RequestCreateSettings Settings;

    public List<NotifyItem> Notifies;

    public RequestCreateWorkflow()
    {
      InitializeComponent();
    }

    protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
    {
      // переадресуем System.out и System.err
      Console.SetOut(new StreamWriter(Stream.Null));
      Console.SetError(new StreamWriter(Stream.Null));
      _iDeloApi = (IDeloApi)provider.GetService(typeof(IDeloApi));
      _iDeloService = (IDeloService)provider.GetService(typeof(IDeloService));

      base.OnActivityExecutionContextLoad(provider);
    }

    private void GetEvents_ExecuteCode(object sender, EventArgs e)
    {
      // A failing LoadSettings is logged and retried every 30 seconds with no retry limit;
      // returning on !_proceed skips event extraction entirely.
      var success = false;
      while (!success)
      {
        try
        {
          LoadSettings();
          if (!_proceed)
          {
            return;
          }
          success = true;
        }
        catch (Exception ex)
        {
          Logger.Error(ex.Message, ex);
          Thread.Sleep(30000);
        }
      }
      var formatParams = new Dictionary<string, object>
            {{ "Text", "Запуск процесса \"Оповещение пользователей\"" }, { "WorkflowInstanceId", WorkflowInstanceId }};

      SettingsHelper.WriteInfoLog(Settings, this, Logger, formatParams);

      using (var session = NHibernateHelper.OpenSession())
      {
        // Chiefs and the helper are used inside the session's using block, so extraction finishes
        // before the session is disposed.
        var chiefs = new UserRepository().GetChiefs(null, null, null, null, false, session).ToList();
        var helper = new EventsHelper(_iDeloApi,
          Settings.InstallDate, Settings, chiefs, Entity, Subentity, formatParams);
        SettingsHelper.WriteInfoLog(Settings, this, Logger, formatParams, "Выделяем события");
        helper.ExtractEvents(false);
        _compilerResults = helper._compilerResults;
        Notifies = helper.Notifies;
      }
      SettingsHelper.WriteInfoLog(Settings, this, Logger, formatParams, "Количество выделеных событий:" + Notifies.Count);
      if (Notifies.Count > 0)
      {
        SettingsHelper.WriteInfoLog(Settings, this, Logger, formatParams, "Сохранили состояние в CustomStorage");
      }
    }

    private bool CheckLicense()
    {
      return true;
    }

    /// <summary>
    /// Читает настройки процесса из базы сущностей. Процесс продолжается, только если сущность
    /// события загружена и проверка лицензии пройдена. Событие по резолюции или пересылке
    /// разбирается по её РК: сама резолюция (пересылка) становится подчинённой сущностью.
    /// </summary>
    private void LoadSettings()
    {
      Settings = new UserRepository().GetSettings().RequestCreateSettings;
      SettingsHelper.ConfigureLog4Net(Settings, Logger, this);
      if (Entity is Briraria.Delo96.Api.Entities.RESOLUTION_Entity || Entity is Briraria.Delo96.Api.Entities.FORWARD_Entity)
      {
        // The resolution or forward becomes Subentity and Entity becomes its loaded document; a
        // null load makes _proceed false.
        Subentity = Entity;
        Entity = _iDeloApi.Load(Entity is Briraria.Delo96.Api.Entities.FORWARD_Entity
          ? ((Briraria.Delo96.Api.Entities.FORWARD_Entity)Entity).DOC_Ref : ((Briraria.Delo96.Api.Entities.RESOLUTION_Entity)Entity).DOC_Ref);
      }
      _proceed = Entity != null && CheckLicense();
    }

    private void NotifyAdded_Initialized(object sender, EventArgs e)
    {
      // A null list (GetEvents stopped early or never ran) is replaced so the replicator starts
      // with no children.
      if (Notifies == null)
      {
        Notifies = new List<NotifyItem>();
      }
      var whileActivity = sender as ReplicatorActivity;
      // Only items not yet completed become children: of three items with the first completed, two
      // are sent.
      whileActivity.InitialChildData = Notifies.Where(r => !r.Completed).ToArray();
    }
    private void NotifyAdded_ChildInitialized(object sender, ReplicatorChildEventArgs e)
    {
      var notify = (NotifyItem)e.InstanceData;
      var activity = (SendNotificationActivity)e.Activity;
      activity.NotifyItem = notify;
      // Each child gets the same compiled results produced during event extraction.
      activity.CompilerResults = _compilerResults;
    }
    private void NotifyAdded_ChildCompleted(object sender, ReplicatorChildEventArgs e)
    {
      var notify = (NotifyItem)e.InstanceData;
      // Setting Completed here, after a child finishes, is what keeps that item out of
      // InitialChildData on a later initialization.
      notify.Completed = true;
      Logger.Debug("ISN: " + _isn + "; Notification complete");
    }

    private void SendNotification_OnRefreshConfigExecute(object sender, EventArgs e)
    {
      // Unlike GetEvents, this loop retries immediately with no pause between attempts.
      var success = false;
      while (!success)
      {
        try
        {
          LoadSettings();
          success = true;
        }
        catch (Exception ex)
        {
          Logger.Error(ex.Message, ex);
        }
      }
      var activity = ((SendNotificationActivity)sender);
      // The refreshed settings are pushed to the sending activity, whose Settings property is also
      // bound to this workflow's Settings field.
      activity.Settings = Settings;
    }

    /// <summary>
    /// Builds the activity tree; CanModifyActivities is true only during construction, and the
    /// Activities.Add order fixes the run order GetEntity, GetEvents, NotifyAdded.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    private void InitializeComponent()
    {
      this.CanModifyActivities = true;
      ActivityBind settingsBind = new ActivityBind();
      ActivityBind entityBind = new ActivityBind();
      ActivityBind entityRefBind = new ActivityBind();
      this.SendNotification = new SendNotificationActivity();
      this.NotifyAdded = new ReplicatorActivity();
      this.GetEvents = new CodeActivity();
      this.GetEntity = new GetEntityActivity();
      // 
      // SendNotification
      // 
      this.SendNotification.DictionariesOnly = false;
      this.SendNotification.Name = "SendNotification";
      this.SendNotification.NotifyItem = null;
      this.SendNotification.SendNotificationEmail_LastErrorText1 = null;
      this.SendNotification.SendNotificationEmail_SuspendOnError1 = false;
      settingsBind.Name = "RequestCreateWorkflow";
      settingsBind.Path = "Settings";
      this.SendNotification.OnRefreshConfigExecute += new EventHandler<EventArgs>(this.SendNotification_OnRefreshConfigExecute);
      this.SendNotification.SetBinding(SendNotificationActivity.SettingsProperty, settingsBind);
      // 
      // NotifyAdded
      // 
      this.NotifyAdded.Activities.Add(this.SendNotification);
      this.NotifyAdded.ExecutionType = ExecutionType.Sequence;
      this.NotifyAdded.Name = "NotifyAdded";
      this.NotifyAdded.ChildInitialized += new EventHandler<ReplicatorChildEventArgs>(this.NotifyAdded_ChildInitialized);
      this.NotifyAdded.ChildCompleted += new EventHandler<ReplicatorChildEventArgs>(this.NotifyAdded_ChildCompleted);
      this.NotifyAdded.Initialized += new EventHandler(this.NotifyAdded_Initialized);
      // 
      // GetEvents
      // 
      this.GetEvents.Name = "GetEvents";
      this.GetEvents.ExecuteCode += new EventHandler(this.GetEvents_ExecuteCode);
      // 
      // GetEntity
      // 
      entityBind.Name = "RequestCreateWorkflow";
      entityBind.Path = "Entity";
      entityRefBind.Name = "RequestCreateWorkflow";
      entityRefBind.Path = "EntityRef";
      this.GetEntity.Name = "GetEntity";
      this.GetEntity.SetBinding(GetEntityActivity.EntityProperty, entityBind);
      this.GetEntity.SetBinding(GetEntityActivity.EntityRefProperty, entityRefBind);
      // 
      // RequestCreateWorkflow
      // 
      this.Activities.Add(this.GetEntity);
      this.Activities.Add(this.GetEvents);
      this.Activities.Add(this.NotifyAdded);
      this.Name = "RequestCreateWorkflow";
      this.CanModifyActivities = false;
    }
  }

}

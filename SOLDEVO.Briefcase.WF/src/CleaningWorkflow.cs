/*
 * A Windows Workflow sequential workflow that repeats one cleaning pass for as long as the rule
 * condition named IsTrue holds. Each pass runs four activities in order: Clean does the
 * housekeeping and refills Collisions with undelivered notifications, SendCollisions starts one
 * SendCollisionActivity per collision, ClearCollisions marks those requests as failed and empties
 * the list, and Delay waits for TimeoutDuration. The activities share state only through the
 * Settings, Collisions and TimeoutDuration fields. Clean must stay first, because it rebuilds the
 * list and the delay that the later steps read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Workflow.ComponentModel.Serialization;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Compiler;
using System.Workflow.Runtime;
using System.Workflow.Activities;
using System.Workflow.Activities.Rules;
using log4net;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF;
using SOLDEVO.Briefcase.WF.Activities;
using Briraria.Delo.WF;

namespace SOLDEVO.Briefcase.WF
{
    public sealed class CleaningWorkflow : SequentialWorkflowActivity
    {
        private static readonly log4net.ILog Logger = LogManager.GetLogger(typeof(SOLDEVO.Briefcase.WF.CleaningWorkflow));

        /// <summary>
        /// Not kept with the persisted workflow state, so it is looked up again in
        /// OnActivityExecutionContextLoad each time the instance is loaded.
        /// </summary>
        [NonSerialized]
        IDeloService _iDeloService;

        private CodeActivity ClearCollisions;
        private SendCollisionActivity SendCollision;
        private ReplicatorActivity SendCollisions;
        private DelayActivity Delay;
        private CodeActivity Clean;
        private SequenceActivity WhileSequence;
        private WhileActivity WhileTrue;

        public CleaningWorkflow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Public fields, because Delay and SendCollisions read them through ActivityBind paths
        /// written as literal names. Renaming a field silently breaks its binding.
        /// </summary>
        public TimeSpan TimeoutDuration;
        public CleaningSettings Settings;
        public List<SOLDEVO.Briefcase.WF.Types.CollisionInfo> Collisions;

        /// <summary>
        /// Console output and error go to Stream.Null, which discards them for the whole process
        /// and not just for this workflow.
        /// </summary>
        protected override void OnActivityExecutionContextLoad(IServiceProvider provider)
        {
            System.Console.SetOut(new System.IO.StreamWriter(System.IO.Stream.Null));
            System.Console.SetError(new System.IO.StreamWriter(System.IO.Stream.Null));

            _iDeloService = (IDeloService)provider.GetService(typeof(Briraria.Delo.WF.IDeloService));
            
            base.OnActivityExecutionContextLoad(provider);
        }

        /// <summary>
        /// Collisions and a four-hour default delay are reset first. If anything later throws, the
        /// pass still ends with an empty list and a valid wait before the next run.
        /// </summary>
        private void Clean_ExecuteCode(object sender, EventArgs e)
        {
            Collisions = new List<SOLDEVO.Briefcase.WF.Types.CollisionInfo>();
            TimeoutDuration = new TimeSpan(4, 0, 0);
            try
            {
                var settingsRepo = new SOLDEVO.Briefcase.Common.UserRepository();

                //Получаем настройки
                var workflowCompleted = false;
                // Settings are retried every 30 seconds with no limit, so the workflow thread
                // stays blocked until GetSettings succeeds.
                while (!workflowCompleted)
                {
                    try
                    {
                        Settings = settingsRepo.GetSettings().CleaningSettings;
                        workflowCompleted = true;
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.Message, ex);
                        System.Threading.Thread.Sleep(30000);
                    }
                }

                Common.SettingsHelper.ConfigureLog4Net(Settings, Logger, this);

                // CleanPeriod counts hours, so a CleanPeriod of 6 gives a 6-hour Delay between
                // passes.
                TimeoutDuration = new TimeSpan(Settings.CleanPeriod, 0, 0);

                Common.SettingsHelper.WriteVerboseLog(Settings, this, Logger, 
                    new Dictionary<string, object>(){
                        {"Note", "Запуск очистки хранилища"},
                        {"CleanPeriod", Settings.CleanPeriod.ToString(System.Globalization.CultureInfo.InvariantCulture)},
                        {"LivePeriod", Settings.LivePeriod.ToString(System.Globalization.CultureInfo.InvariantCulture)}
                    });

                //проверка доставленности уведомлений
                var transferDir = new DirectoryInfo(SettingsHelper.GetHttpOutDir(Settings));
                if (transferDir.Exists)
                {
                    Common.SettingsHelper.WriteInfoLog(Settings, this, Logger,
                        null,
                        "Проверка доставки уведомлений");

                    var chiefDirs = new List<DirectoryInfo>();
                    if (transferDir.Exists)
                        chiefDirs.AddRange(transferDir.GetDirectories());
                    // The outgoing directory is laid out as chief folder, then request folder. The
                    // parcel is found by the request folder name together with the chief folder
                    // name.
                    foreach (var chiefDir in chiefDirs)
                    {
                        Logger.Debug("Checking dir: " + chiefDir);
                        var directories = chiefDir.GetDirectories();
                        foreach (var requestDir in directories)
                        {
                            // Both the marker names and the file names are upper-cased, so the
                            // match ignores case. This also catches the lower-case
                            // delivered.failed file that ClearCollisions writes.
                            string[] deliveredFiles = new[] { "delivered.ok".ToUpper(), "delivered.failed".ToUpper() };
                            Parcel parcel = null;
                            // A session is opened for each request folder and closed right after
                            // the single lookup.
                            using (var session = NHibernateHelper.OpenSession())
                            {
                                parcel = new ParcelRepository().GetParcel(requestDir.Name, chiefDir.Name, session);
                            }

                            //В БД может не оказаться посылки-пакета при слишком больших таймаутах доставки и слишком маленькой посылке LivePeriod
                            if (parcel != null)
                            {
                                //Доставленность вычисляем по файлу фактической доставки и состоянию посылки из БД
                                bool delivered = requestDir.GetFiles().Any(f => deliveredFiles.Contains(f.Name.ToUpper()));
                                // A parcel state from Delivered on counts as delivered even when no
                                // delivery marker file exists.
                                delivered = delivered || parcel.State >= ParcelState.Delivered;

                                // A request counts as overdue once its folder is older than
                                // WaitDeliveredPeriod hours. For example, a folder created at
                                // 10:00 with a period of 24 is reported from 10:00 the next day
                                // onward.
                                if (!delivered)
                                {
                                    //смотрим истек ли таймаут
                                    if (requestDir.CreationTime.AddHours(Settings.WaitDeliveredPeriod) < DateTime.Now)
                                    {
                                        var path = System.IO.Path.Combine(requestDir.FullName, "Email.qry");
                                        // Requests without an Email.qry file are skipped and never
                                        // reported.
                                        if (!System.IO.File.Exists(path)) continue;
                                        var request = Common.Serializer.DeserializeFromFile<Common.AdditionalTypes.Request>(path);

                                        // Reports only when the request's chief email matches the
                                        // chief folder name and the subject is present and does not end
                                        // with "Finished".
                                        var check2 = request != null
                                            && (request.Chief as SOLDEVO.Briefcase.Common.User).Email == chiefDir.Name
                                            && !string.IsNullOrEmpty(request.Subject)
                                            && !request.Subject.EndsWith("Finished");
                                        if (!check2) continue;

                                        Logger.Debug("Creating collision");
                                        Common.SettingsHelper.WriteErrorLog(Settings, this, Logger,
                                            null,
                                            "Не получено уведомление о доставке письма о событии в Деле", null);

                                        // The collision copies the transport, event and user data
                                        // from the deserialized request, so SendCollisionActivity
                                        // does not need to read the request file again.
                                        var collisionInfo = new Types.CollisionInfo();
                                        collisionInfo.CollisionType = Types.CollisionType.DeliveredTimeout;
                                        collisionInfo.ErrorText = "";
                                        collisionInfo.RequestDir = requestDir.FullName;
                                        collisionInfo.ParentEmailPath = null;
                                        collisionInfo.ParentEmailFrom = null;
                                        collisionInfo.HttpTransport = (request.Chief as SOLDEVO.Briefcase.Common.User).HttpTransport;
                                        collisionInfo.EventType = request.EventType;
                                        collisionInfo.IsnSubEntity = request.IsnSubEntity;
                                        collisionInfo.CollisionUsers = request.CollisionUsers;
                                        collisionInfo.ChiefFio = (request.Chief as SOLDEVO.Briefcase.Common.User).Name;
                                        collisionInfo.WaitDeliveredPeriod = Settings.WaitDeliveredPeriod;
                                        Collisions.Add(collisionInfo);
                                    }
                                }

                                // This check runs inside the request loop, so the running total is
                                // logged again after each request folder that has a parcel.
                                if (Collisions.Any())
                                {
                                    Common.SettingsHelper.WriteWarningLog(Settings, this, Logger,
                                        null,
                                        "Обнаружено {0} недоставленных уведомлений", Collisions.Count);
                                }
                            }
                        }
                    }
                }

                // Почистим каталог логов
                var logDir = new DirectoryInfo(SettingsHelper.GetLogDir(Settings));
                if (logDir.Exists)
                {
                    Common.SettingsHelper.WriteInfoLog(Settings, this, Logger,
                        null,
                        "Очистка файлов протокола");

                    var logFiles = logDir.GetFiles();
                    foreach (var logFile in logFiles)
                    {
                        // LivePeriod counts days for log files. With a LivePeriod of 30, a file
                        // created 31 days ago is deleted.
                        if (logFile.CreationTime.AddDays(Settings.LivePeriod) < DateTime.Now)
                        {
                            Common.Utils.DeleteFile(logFile.FullName, true);
                        }
                    }
                }

                //Почистим каталог Спам
                var spamDir = new DirectoryInfo(SettingsHelper.GetSpamDir(Settings));
                if (spamDir.Exists)
                {
                    Common.SettingsHelper.WriteInfoLog(Settings, this, Logger,
                        null,
                        "Очистка спам-сообщений");
                    var requestDirs = spamDir.GetDirectories();
                    foreach (var requestDir in requestDirs)
                    {
                        // Spam request folders use the same LivePeriod in days, measured from each
                        // folder's creation time.
                        if (requestDir.CreationTime.AddDays(Settings.LivePeriod) < DateTime.Now)
                        {
                            Common.Utils.DeleteDirectory(requestDir.FullName, true);
                        }
                    }
                }

                //Почистим каталог исходящих (зависшие метки обработки)
                var inDir = SettingsHelper.GetHttpOutDir(Settings);
                // This walks the same outgoing directory as the delivery check, but to a fixed
                // depth of four levels. Marker files at any other depth are never examined.
                if (Directory.Exists(inDir))
                {
                    //чистим 4 уровень каталогов
                    foreach (var level1 in Directory.GetDirectories(inDir))
                    {
                        foreach (var level2 in Directory.GetDirectories(level1))
                        {
                            foreach (var level3 in Directory.GetDirectories(level2))
                            {
                                foreach (var level4 in Directory.GetDirectories(level3))
                                {
                                    var emailFile = System.IO.Path.Combine(level4, "Email.qry");
                                    string startedFile = emailFile + ".started";
                                    if (System.IO.File.Exists(startedFile))
                                    {
                                        var fileInfo = new FileInfo(startedFile);
                                        // An Email.qry.started marker older than ten minutes is
                                        // deleted, which lets that request be processed again.
                                        if (fileInfo.CreationTime.AddMinutes(10) < DateTime.Now)
                                        {
                                            System.IO.File.Delete(startedFile);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                Common.SettingsHelper.WriteVerboseLog(Settings, this, Logger,
                    new Dictionary<string, object>(){
                        {"Note", "Завершена очистка хранилища"},
                    });
            }
            catch (Exception ex)
            {
                // Every failure in the pass is caught and sent to three logs, so the workflow does
                // not fault and the loop goes on. Collisions found before the failure stay in the
                // list and are still sent.
                Logger.Error(ex.Message, ex);
                Briraria.Delo.Common.WFAppTrace.Err("Во время очистки хранилища произошла ошибка: {0}", ex);
                Briraria.Delo96.WF.Services.Logger.Instance.Error("Во время очистки хранилища произошла ошибка", ex);
            }
        }

        /// <summary>
        /// The replicator runs this once for each item of Collisions, in order, since ExecutionType
        /// is Sequence. Each child gets its own collision and the shared Settings object.
        /// </summary>
        private void SendCollisions_ChildInitialized(object sender, ReplicatorChildEventArgs e)
        {
            ((SendCollisionActivity)e.Activity).Collision = (SOLDEVO.Briefcase.WF.Types.CollisionInfo)e.InstanceData;
            ((SendCollisionActivity)e.Activity).Settings = Settings;
        }

        /// <summary>
        /// Runs after sending, so that every reported request folder gets a delivered.failed
        /// marker. The next pass then treats the request as delivered and does not report it again.
        /// The null check covers the case where Clean never assigned the list.
        /// </summary>
        private void ClearCollisions_ExecuteCode(object sender, EventArgs e)
        {
            if (Collisions != null)
            {
                foreach (var cI in Collisions)
                {
                    if (!string.IsNullOrEmpty(cI.RequestDir) && Directory.Exists(cI.RequestDir))
                    {
                        // File.Create truncates any existing marker. Close is needed to release
                        // the handle, since only the file's presence matters.
                        System.IO.File.Create(System.IO.Path.Combine(cI.RequestDir, "delivered.failed")).Close();
                    }
                }
                // Clearing the list after marking keeps the replicator's next pass from seeing old
                // collisions before Clean rebuilds the list.
                Collisions.Clear();
            }
        }

        /// <summary>
        /// Builds the activity tree once per instance. CanModifyActivities is opened only while the
        /// tree is built and is closed at the end. The binding name "CleaningWorkflow" must match
        /// this workflow's Name for the TimeoutDuration and Collisions paths to resolve.
        /// </summary>
        [DebuggerNonUserCode]
        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            var timeoutBind = new ActivityBind();
            var collisionsBind = new ActivityBind();
            var isTrueCondition = new RuleConditionReference();
            this.SendCollision = new SendCollisionActivity();
            this.Delay = new DelayActivity();
            this.ClearCollisions = new CodeActivity();
            this.SendCollisions = new ReplicatorActivity();
            this.Clean = new CodeActivity();
            this.WhileSequence = new SequenceActivity();
            this.WhileTrue = new WhileActivity();
            // 
            // SendCollision
            // 
            this.SendCollision.Collision = null;
            this.SendCollision.Name = "SendCollision";
            this.SendCollision.Settings = null;
            // 
            // Delay
            // 
            this.Delay.Name = "Delay";
            timeoutBind.Name = "CleaningWorkflow";
            timeoutBind.Path = "TimeoutDuration";
            this.Delay.SetBinding(DelayActivity.TimeoutDurationProperty, timeoutBind);
            // 
            // ClearCollisions
            // 
            this.ClearCollisions.Name = "ClearCollisions";
            this.ClearCollisions.ExecuteCode += new EventHandler(this.ClearCollisions_ExecuteCode);
            // 
            // SendCollisions
            // 
            collisionsBind.Name = "CleaningWorkflow";
            collisionsBind.Path = "Collisions";
            this.SendCollisions.Activities.Add(this.SendCollision);
            this.SendCollisions.ExecutionType = ExecutionType.Sequence;
            this.SendCollisions.Name = "SendCollisions";
            this.SendCollisions.ChildInitialized += new EventHandler<ReplicatorChildEventArgs>(this.SendCollisions_ChildInitialized);
            this.SendCollisions.SetBinding(ReplicatorActivity.InitialChildDataProperty, collisionsBind);
            // 
            // Clean
            // 
            this.Clean.Name = "Clean";
            this.Clean.ExecuteCode += new EventHandler(this.Clean_ExecuteCode);
            // 
            // WhileSequence
            // 
            this.WhileSequence.Activities.Add(this.Clean);
            this.WhileSequence.Activities.Add(this.SendCollisions);
            this.WhileSequence.Activities.Add(this.ClearCollisions);
            this.WhileSequence.Activities.Add(this.Delay);
            this.WhileSequence.Name = "WhileSequence";
            // 
            // WhileTrue
            // 
            this.WhileTrue.Activities.Add(this.WhileSequence);
            isTrueCondition.ConditionName = "IsTrue";
            this.WhileTrue.Condition = isTrueCondition;
            this.WhileTrue.Name = "WhileTrue";
            // 
            // CleaningWorkflow
            // 
            this.Activities.Add(this.WhileTrue);
            this.Name = "CleaningWorkflow";
            this.CanModifyActivities = false;
        }

    }
}

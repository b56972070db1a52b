/*
 * Collects pending user events for a chief and sends a notification for each one. GetEvents runs
 * first: it loads settings, compiles an optional Configure.cs, and fills Notifies. In
 * dictionaries-only mode Notifies gets one Blank item; otherwise it gets the items extracted by
 * BatchEventsHelper. The NotifyAdded replicator then runs SendNotificationActivity once per
 * uncompleted item, one after another. It hands each child its item, the compiled code and the
 * settings, and marks the item Completed when the child finishes. The compiled results and the
 * settings-loaded flag are not serialized, so they are rebuilt before the first child runs after a
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.WF.Types.Events;
using log4net;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using SOLDEVO.Briefcase.WF.Helpers;
using System.IO;
using System.CodeDom.Compiler;
using Briraria.Delo.WF;
using SOLDEVO.Briefcase.Common.AdditionalTypes;

namespace SOLDEVO.Briefcase.WF.Activities
{
    public partial class SendInitPackageActivity: SequenceActivity
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SendInitPackageActivity));

        public static readonly DependencyProperty ChiefProperty =
            DependencyProperty.Register("Chief", typeof(Chief), typeof(SendInitPackageActivity));
        public static readonly DependencyProperty DeloApiProperty =
            DependencyProperty.Register("DeloApi", typeof(IDeloApi), typeof(SendInitPackageActivity));

        public static readonly DependencyProperty DeloServiceProperty =
            DependencyProperty.Register("DeloService", typeof(IDeloService), typeof(SendInitPackageActivity));

        /// <summary>
        /// The designer binds the child SendNotification's DictionariesOnly to this property, so
        /// every replicated child sees the same value.
        /// </summary>
        public static readonly DependencyProperty DictionariesOnlyProperty =
            DependencyProperty.Register("DictionariesOnly", typeof(bool), typeof(SendInitPackageActivity));

        public Chief Chief
        {
            get { return ((Chief)(base.GetValue(SendInitPackageActivity.ChiefProperty))); }
            set { base.SetValue(SendInitPackageActivity.ChiefProperty, value); }
        }

        public IDeloApi DeloApi
        {
            get { return ((IDeloApi)(base.GetValue(SendInitPackageActivity.DeloApiProperty))); }
            set { base.SetValue(SendInitPackageActivity.DeloApiProperty, value); }
        }
        public IDeloService DeloService
        {
            get { return ((IDeloService)(base.GetValue(SendInitPackageActivity.DeloServiceProperty))); }
            set { base.SetValue(SendInitPackageActivity.DeloServiceProperty, value); }
        }
        public bool DictionariesOnly
        {
            get { return ((bool)(base.GetValue(SendInitPackageActivity.DictionariesOnlyProperty))); }
            set { base.SetValue(SendInitPackageActivity.DictionariesOnlyProperty, value); }
        }

        /// <summary>
        /// Plain fields, not dependency properties. Settings is replaced each time LoadSettings
        /// runs.
        /// </summary>
        public RequestCreateSettings Settings;
        public List<NotifyItem> Notifies;

        /// <summary>
        /// Stays null when no Configure.cs content was read. It is NonSerialized, so it is lost
        /// when the workflow is reloaded.
        /// </summary>
        [NonSerialized]
        private CompilerResults _compilerResults;

        /// <summary>
        /// Set once LoadSettings has run in this process; false again after the workflow is reloaded.
        /// </summary>
        [NonSerialized]
        private bool _settingsLoaded;

        public SendInitPackageActivity()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the email processing settings and configures logging. It also compiles
        /// Configure.cs from StorageDir into StorageDir/dll when the file has content.
        /// </summary>
        private void LoadSettings()
        {
            var userRepository = new UserRepository();
            Settings = userRepository.GetSettings().EmailProcessingSettings;
            SettingsHelper.ConfigureLog4Net(Settings, Logger, this);

            var codePath = Path.Combine(Settings.StorageDir, "Configure.cs");
            var dllDir = Path.Combine(Settings.StorageDir, "dll");
            var configureCode = "";
            Logger.Debug("CODE file: " + codePath);
            if (File.Exists(codePath))
            {
                try
                {
                    // The file is read with code page 1251, the Windows Cyrillic encoding.
                    using (var sr = new StreamReader(codePath, System.Text.Encoding.GetEncoding(1251)))
                    {
                        configureCode = sr.ReadToEnd();
                    }
                }
                catch (Exception ex)
                {
                    // A read failure is only logged. configureCode stays empty, so nothing is
                    // compiled.
                    Logger.Error(ex.Message, ex);
                }
            }

            // When there is no code, _compilerResults keeps its previous value, which is null on a
            // fresh instance.
            if (!"".Equals(configureCode))
            {
                _compilerResults = EventsHelper.CompileAdditionalLibrary(dllDir, configureCode);
            }
            // The flag is set even when the file was missing or unreadable, so
            // NotifyAdded_ChildInitialized does not retry in that case.
            _settingsLoaded = true;
        }

        /// <summary>
        /// Fills Notifies, which NotifyAdded_Initialized reads next.
        /// </summary>
        private void GetEvents_ExecuteCode(object sender, EventArgs e)
        {
            LoadSettings();
            // The same dictionary goes to BatchEventsHelper and to the final info log.
            var optional = new Dictionary<string, object>
                               {
                                   {"Text", "Запуск процесса \"Оповещение пользователей\""},
                                   {"WorkflowInstanceId", WorkflowInstanceId}
                               };

            if (DictionariesOnly)
            {
                Logger.Debug("API: " + DeloApi);
                var helper = new ChiefHelper(DeloApi);
                Logger.Debug("Helper: " + helper);
                // A failed validation is only logged, and execution continues with
                // helper.ChiefUser.
                if (!helper.Validate(Chief, EventType.Blank))
                {
                    Logger.Error("Chief not valid");
                }
                // A single Blank item with zero entity ISNs and the current time, so exactly one
                // notification child runs.
                Notifies = new List<NotifyItem>
                               {
                                   new NotifyItem
                                       {
                                           Chief = Chief,
                                           ChiefUserId = helper.ChiefUser.ISN_LCLASSIF,
                                           CollisionUsers = UserUtils.GetCollisionUsers(Chief),
                                           EventType = EventType.Blank,
                                           Event = new UserEvent
                                                       {
                                                           EventDate = DateTime.Now,
                                                           UserDepartment = null,
                                                           EntityIsn = 0,
                                                           SubEntityIsn = 0
                                                       },
                                           Completed = false,
                                           UserFolders = null,
                                           Finished = false,
                                           Control = false
                                       }
                               };
            }
            else
            {
                // The install date from the settings is passed to the helper, along with the
                // compiled code and the chief's transport flag.
                var batch = new BatchEventsHelper(DeloApi, Settings.InstallDate, Settings, optional);
                batch.ExtractUserEvents(Chief, _compilerResults, Chief.HttpTransport);
                Notifies = batch.Notifies;

            }
            SettingsHelper.WriteInfoLog(Settings, this, Logger, optional,
                                            "Количество выделеных событий:" + Notifies.Count);

        }

        /// <summary>
        /// Only items with Completed false become child data. For example, five items with two
        /// completed start three children.
        /// </summary>
        private void NotifyAdded_Initialized(object sender, EventArgs e)
        {
            ((ReplicatorActivity) sender).InitialChildData = Notifies.Where(r => r.Completed == false).ToArray();
        }

        /// <summary>
        /// After a reload, _settingsLoaded reverts to false, so settings and compiled code are
        /// rebuilt before the first child is set up.
        /// </summary>
        private void NotifyAdded_ChildInitialized(object sender, ReplicatorChildEventArgs e)
        {
            if (!_settingsLoaded)
            {
                LoadSettings();
            }
            var item = (NotifyItem) e.InstanceData;
            ((SendNotificationActivity) e.Activity).NotifyItem = item;
            ((SendNotificationActivity) e.Activity).CompilerResults = _compilerResults;
            ((SendNotificationActivity) e.Activity).Settings = Settings;
        }

        /// <summary>
        /// Marking the item Completed means a later run of NotifyAdded_Initialized over the same
        /// Notifies list skips it.
        /// </summary>
        private void NotifyAdded_ChildCompleted(object sender, ReplicatorChildEventArgs e)
        {
            var item = (NotifyItem) e.InstanceData;
            item.Completed = true;
            Logger.Debug("Notification complete");

        }


    }
}

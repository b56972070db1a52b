/*
 * Runs the approval of a project document as a sequential workflow whose activities execute in the
 * order InitializeComponent adds them. Activities exchange data through the workflow's public
 * fields, bound by name, so each field must be filled by an earlier step before a later one reads
 * it. Code steps derive PrjRef, PrjIsn, Due, WaitTimeout and VisaSearch, and the script step fills
 * EditPrj's properties just before EditPrj runs.
 */
using System;
using System.Collections;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Xml;
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;

namespace Briraria.Delo96.WF.Activities.Examples
{
    /// <summary>
    /// Пример процесса на активностях библиотеки: согласование проекта документа, для которого
    /// запущен процесс (запуск по событию на PRJ_RC). Визирующий берётся из конфигурации процесса
    /// (/Configuration/Visa/@due, по умолчанию подразделение пользователя-агента). Процесс ждёт изменения проекта, затем отправляет его на визу,
    /// отзывает и снова отправляет визу, ставит визу, отправляет проект на регистрацию,
    /// пишет протокол и уведомление, ищет визы проекта, выполняет сценарий и правит проект.
    /// </summary>
    public class ProjectApprovalWorkflow : SequentialWorkflowActivity
    {
        public PRJ_RC_Entity Prj;
        public PRJ_RC_Ref PrjRef;
        public USER_CL_Entity ServiceUser;
        public XmlDocument Config;
        public string Due;
        public SearchArguments VisaSearch;
        public IList Visas;
        public int PrjIsn;
        public TimeSpan WaitTimeout;
        /// <summary>
        /// Kept as a field so the script step can set EditPrj's properties after the project and
        /// its visas have been fetched.
        /// </summary>
        private EditPrjActivity EditPrj;

        public ProjectApprovalWorkflow()
        {
            InitializeComponent();
        }

        private void Bind(DependencyObject target, DependencyProperty property, string path)
        {
            // The first argument names the activity that owns the field, which is this workflow,
            // named "ProjectApprovalWorkflow" at the end of InitializeComponent, so the two names
            // must match.
            target.SetBinding(property, new ActivityBind("ProjectApprovalWorkflow", path));
        }

        /// <summary>
        /// Activities run in the order they are added, so the call order in InitializeComponent is
        /// the execution order.
        /// </summary>
        private T Add<T>(T activity, string name) where T : Activity
        {
            activity.Name = name;
            Activities.Add(activity);
            return activity;
        }

        private void AddCode(string name, EventHandler code)
        {
            Add(new CodeActivity(), name).ExecuteCode += code;
        }

        private void InitializeComponent()
        {
            this.CanModifyActivities = true;
            Bind(Add(new GetEntityActivity(), "GetPrj"), GetEntityActivity.EntityProperty, "Prj");
            AddCode("SetPrjRef", SetPrjRef_ExecuteCode);
            Bind(Add(new GetServiceUserActivity(), "GetServiceUser"), GetServiceUserActivity.ServiceUserProperty, "ServiceUser");
            Bind(Add(new GetConfigActivity(), "GetConfig"), GetConfigActivity.ConfigProperty, "Config");
            AddCode("ReadConfig", ReadConfig_ExecuteCode);

            // Ждём изменения проекта (не дольше /Configuration/Visa/@wait, по умолчанию час),
            // затем берём его заново.
            WaitForEntityChangeActivity wait = Add(new WaitForEntityChangeActivity(), "WaitPrjChange");
            Bind(wait, WaitForEntityChangeActivity.EntityProperty, "Prj");
            Bind(wait, WaitForEntityChangeActivity.TimeoutDurationProperty, "WaitTimeout");
            Bind(Add(new GetEntityActivity(), "GetPrjChanged"), GetEntityActivity.EntityProperty, "Prj");

            AddPrjVisaSignActivity addVisa = Add(new AddPrjVisaSignActivity(), "AddVisa");
            Bind(addVisa, AddPrjVisaSignActivity.PrjRefProperty, "PrjRef");
            Bind(addVisa, AddPrjVisaSignActivity.DueProperty, "Due");
            addVisa.Kind = 1;
            BindVisa(Add(new SendPrjVisaSignActivity(), "SendVisa"));

            RecallPrjVisaSignActivity recall = Add(new RecallPrjVisaSignActivity(), "RecallVisa");
            Bind(recall, RecallPrjVisaSignActivity.PrjRefProperty, "PrjRef");
            Bind(recall, RecallPrjVisaSignActivity.DueProperty, "Due");
            BindVisa(Add(new SendPrjVisaSignActivity(), "SendVisaAgain"));

            SetPrjVisaSignActivity setVisa = Add(new SetPrjVisaSignActivity(), "SetVisa");
            Bind(setVisa, SetPrjVisaSignActivity.PrjRefProperty, "PrjRef");
            Bind(setVisa, SetPrjVisaSignActivity.DueProperty, "Due");
            setVisa.SignOrVisaType = 1;
            setVisa.RepText = "Согласовано";
            setVisa.RepDate = DateTime.Today;

            Bind(Add(new GetEntityActivity(), "GetPrjVised"), GetEntityActivity.EntityProperty, "Prj");
            Bind(Add(new SendPrjRegActivity(), "SendReg"), SendPrjRegActivity.PrjProperty, "Prj");
            WriteProtActivity prot = Add(new WriteProtActivity(), "WriteProt");
            Bind(prot, WriteProtActivity.RefIsnProperty, "PrjIsn");
            prot.ProtCode = "PU1VIS";
            prot.Comment = "Проект согласован процессом";
            Bind(Add(new WriteStopApprovalNtfyEventActivity(), "NotifyStop"), WriteStopApprovalNtfyEventActivity.PrjProperty, "Prj");

            AddCode("SetVisaSearch", SetVisaSearch_ExecuteCode);
            SearchActivity search = Add(new SearchActivity(), "SearchVisas");
            Bind(search, SearchActivity.SearchArgumentsProperty, "VisaSearch");
            Bind(search, SearchActivity.ResultListProperty, "Visas");
            Add(new ExecuteScriptActivity(), "CountVisas").ScriptCode += CountVisas_ScriptCode;

            EditPrj = Add(new EditPrjActivity(), "EditPrj");
            Bind(EditPrj, EditPrjActivity.PrjRefProperty, "PrjRef");

            this.Name = "ProjectApprovalWorkflow";
            this.CanModifyActivities = false;
        }

        private void BindVisa(SendPrjVisaSignActivity send)
        {
            Bind(send, SendPrjVisaSignActivity.PrjRefProperty, "PrjRef");
            Bind(send, SendPrjVisaSignActivity.DueProperty, "Due");
            send.Term = 3;
        }

        private void SetPrjRef_ExecuteCode(object sender, EventArgs e)
        {
            PrjRef = new PRJ_RC_Ref(Prj.ISN_PRJ);
            PrjIsn = Prj.ISN_PRJ;
        }

        private void ReadConfig_ExecuteCode(object sender, EventArgs e)
        {
            XmlNode due = Config.SelectSingleNode("/Configuration/Visa/@due");
            // A missing due attribute falls back to the service user's DUE_DEP. A missing wait
            // attribute gives one hour, "00:30:00" parses to 30 minutes, and a malformed value
            // makes TimeSpan.Parse throw out of this step.
            Due = due != null ? due.Value : ServiceUser.DUE_DEP;
            XmlNode wait = Config.SelectSingleNode("/Configuration/Visa/@wait");
            WaitTimeout = wait != null ? TimeSpan.Parse(wait.Value) : TimeSpan.FromHours(1);
        }

        private void SetVisaSearch_ExecuteCode(object sender, EventArgs e)
        {
            VisaSearch = new SearchArguments("$Result", "PRJ_VISA_SIGN", "PRJ_VISA_SIGN.ISN_PRJ", Prj.ISN_PRJ);
        }

        /// <summary>
        /// Сценарий выполняется внутри вызова API, в его контексте работы с БД: готовит правку
        /// проекта (те же реквизиты, к аннотации - число виз).
        /// </summary>
        private void CountVisas_ScriptCode(object sender, EventArgs e)
        {
            EditPrj.PrjDate = Prj.PRJ_DATE;
            // A null PLAN_DATE takes the PrjDate set on the line above, so these two lines must
            // stay in this order.
            EditPrj.PlanDate = Prj.PLAN_DATE ?? EditPrj.PrjDate;
            EditPrj.Securlevel = Prj.SECURLEVEL;
            EditPrj.Consists = Prj.CONSISTS;
            EditPrj.Note = Prj.NOTE;
            EditPrj.DuePersonExe = Prj.DUE_PERSON_EXE;
            // An annotation "A" with two visas found becomes "A (виз: 2)".
            EditPrj.Annotat = string.Format("{0} (виз: {1})", Prj.ANNOTAT, Visas.Count);
        }
    }
}

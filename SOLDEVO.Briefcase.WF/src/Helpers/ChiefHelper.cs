/*
 * Checks that a chief can take an event before it is sent to them. Validate loads the chief's user
 * through IDeloApi and keeps it in ChiefUser. It then picks the right to test from the event type
 * and writes any failure message into Errors. ChiefUser and Errors are shared by every call and
 * overwritten on each one, so read them right after the Validate call they belong to.
 */
using System.Collections.Generic;
using Briraria.Delo.WF;
using Briraria.Delo96.Api.Entities;
using SOLDEVO.Briefcase.Common;
using SOLDEVO.Briefcase.Common.AdditionalTypes;
using SOLDEVO.Briefcase.WF.Types;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    /// <summary>
    /// Проверка руководителя перед отправкой ему события: пользователь СЭД руководителя есть,
    /// не удалён и имеет право на действие события за своё должностное лицо
    /// </summary>
    public class ChiefHelper
    {
        private readonly IDeloApi _iDeloApi;

        public ChiefHelper(IDeloApi iDeloApi)
        {
            _iDeloApi = iDeloApi;
            Errors = new List<string>();
        }

        /// <summary>
        /// Пользователь СЭД руководителя (после Validate)
        /// </summary>
        public USER_CL_Entity ChiefUser { get; private set; }

        /// <summary>
        /// Ошибки последней проверки
        /// </summary>
        public List<string> Errors { get; private set; }

        public bool Validate(Chief chief, EventType eventType)
        {
            // The same list instance is cleared rather than replaced, so a reference taken from
            // Errors earlier also sees this call's messages.
            Errors.Clear();
            // ChiefUser is replaced on every call, even a failing one; after the not-found branch
            // below it stays null.
            ChiefUser = (USER_CL_Entity)_iDeloApi.Load(new USER_CL_Ref(chief.UserId));
            if (ChiefUser == null)
            {
                Errors.Add(string.Format("Пользователь с идентификатором \"{0}\" руководителя \"{1}\" не найден в системе \"Дело\".", chief.UserId, chief.Name));
                return false;
            }
            // Only the value 1 counts as blocked; any other DELETED value passes this step.
            if (ChiefUser.DELETED == 1)
            {
                Errors.Add(string.Format("Пользователь \"{0}\" руководителя \"{1}\" заблокирован в системе \"Дело\".", ChiefUser.SURNAME_PATRON, chief.Name));
                return false;
            }

            var rights = new UserRightsHelper(ChiefUser);
            // A chief without a department gives a null due. The resolution, visa and sign cases
            // then fail at once, without asking the rights helper. The default case passes the
            // null on to HasForwardFor.
            string due = chief.Department == null ? null : chief.Department.Due;
            bool allowed;
            switch (eventType)
            {
                case EventType.ResProject:
                case EventType.InitiativeResolutionDocument:
                    allowed = due != null && rights.HasAddResolutionFor(due);
                    break;
                case EventType.Visa:
                    allowed = due != null && rights.HasVisaProjectFor(due);
                    break;
                case EventType.Sign:
                    allowed = due != null && rights.HasSignProjectFor(due);
                    break;
                // Every other event type, including ones added later to EventType, is checked
                // against the forward right.
                default:
                    allowed = rights.HasForwardFor(due);
                    break;
            }
            if (!allowed)
            {
                // At most one message is added per call, because each earlier failure returns
                // before reaching this point.
                Errors.Add(string.Format("У пользователя \"{0}\" нет права на действие \"{1}\" за должностное лицо {2}.", ChiefUser.SURNAME_PATRON, eventType.GetDisplayName(), due));
            }
            return allowed;
        }
    }
}

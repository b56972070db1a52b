/*
 * Writes a protocol record for a referenced object through the Delo API command WRITE_PROT. When
 * DeloApiHelper.CheckSupport811 returns false it does nothing, silently.
 */
using Briraria.Delo.Common;
using Briraria.Delo.WF;
using log4net;

namespace SOLDEVO.Briefcase.WF.Helpers
{
    public static class ProtocolHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(ProtocolHelper));

        public static void WriteProt(this IDeloApi iDeloApi, string tableId, string operId, string subOperId, int? userId, string describe, int isn, string comment)
        {
            if (DeloApiHelper.CheckSupport811(iDeloApi))
            {
                CmdArguments args = new CmdArguments(
                new
                {
                    aTable_Id = tableId,
                    aOper_Id = operId,
                    aSuboper_Id = subOperId,
                    aOper_Describe = describe,
                    aRef_Isn = isn,
                    aOper_Comment = comment
                });

                // With a user id the command goes through ExecuteImpersonated for that user; with
                // null it goes through plain Execute.
                if (userId.HasValue)
                {
                    iDeloApi.ExecuteImpersonated("WRITE_PROT", ref args, (int)userId);
                }
                else
                {
                    iDeloApi.Execute("WRITE_PROT", ref args);
                }
                // This line is reached only after the command call returns, so a throwing call
                // leaves no debug entry.
                Logger.Debug("ISN: " + isn + "; protocol record: " + comment);
            }
        }
    }
}

/*
 * Runs code under another Windows account. ImpersonateValidUser logs the account on through
 * advapi32, duplicates the token, wraps it in a WindowsIdentity and starts impersonation, keeping
 * the returned context so UndoImpersonation can end it. The constructor that takes credentials
 * starts impersonation at once, while the parameterless one leaves that to a later
 * ImpersonateValidUser call. The finalizer also calls UndoImpersonation, and failures inside
 * ImpersonateValidUser are logged through log4net rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using log4net;

namespace SOLDEVO.Briefcase.Setup.Types
{
    /// <summary>
    /// Under code access security, every caller must hold full trust to use this class.
    /// </summary>
    [PermissionSet(SecurityAction.Demand, Name="FullTrust")]
    public class Impersonator
    {
         #region Const and Definitions

         private const int LOGON32_LOGON_INTERACTIVE = 2;
         private const int LOGON32_PROVIDER_DEFAULT = 0;

        #endregion
        #region Variables / Properties/

    private bool _Impersonated;
    public bool Impersonated
    {
        get
        {
            return _Impersonated;
        }
    }

     /// <summary>
     /// Set from Impersonate when impersonation starts. UndoImpersonation reverts through it and
     /// then sets it back to null.
     /// </summary>
     private WindowsImpersonationContext ImpersonationContext;

     #endregion

     #region Pinvokes
     [DllImport("advapi32.dll", CharSet=CharSet.Auto)]
     [SuppressUnmanagedCodeSecurity]
     private static extern int LogonUser(string lpszUserName,
         string lpszDomain,
         string lpszPassword,
         int dwLogonType,
         int dwLogonProvider,
         ref IntPtr phToken);
       [DllImport("advapi32.dll", CharSet=CharSet.Auto, SetLastError=true)]
     [SuppressUnmanagedCodeSecurity]
     private static extern int DuplicateToken(IntPtr hToken,
         int impersonationLevel,
         ref IntPtr hNewToken);

     #endregion
        #region Helper Methods
                
        public bool ImpersonateValidUser (string userName, string domain, string password)
        {
            WindowsIdentity tempWindowsIdentity; 
            IntPtr  token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try
            {
                // A context left by an earlier successful call is reverted before logging on
                // again.
                if ( _Impersonated)
                    UndoImpersonation();

                // A zero return from LogonUser or DuplicateToken means failure, and each of these
                // branches reports false without throwing.
                if (LogonUser(userName, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token)!=0)
                {
                    if (DuplicateToken (token, 2, ref tokenDuplicate) != 0)
                    {
                        tempWindowsIdentity =  new WindowsIdentity(tokenDuplicate);
                        ImpersonationContext = tempWindowsIdentity.Impersonate();
                        if (ImpersonationContext != null)
                        {
                            _Impersonated = true;
                        }
                        else
                        {
                            _Impersonated = false;
                        }
                    }
                    else
                    {
                        _Impersonated = false;
                    }
                }
                else
                {
                    _Impersonated = false;
                }
                return _Impersonated;
               
            }
            catch (Exception ex)
            {
                // Any exception, for example from the WindowsIdentity constructor or Impersonate,
                // is logged and turned into a false result.
                Logger.Error(ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Takes the domain first but passes the arguments on in ImpersonateValidUser's own
        /// userName, domain, password order. The outcome can then be read only through
        /// Impersonated.
        /// </summary>
        public Impersonator(string domain, string userName, string password)
        {
            ImpersonateValidUser(userName,domain, password);
        }

        public Impersonator() {}
        
        
        public void UndoImpersonation()
        {
            if (ImpersonationContext != null)
                ImpersonationContext.Undo();
            ImpersonationContext = null;
       }

        #endregion

        

        #region Destructor

        ~Impersonator()
        {
            UndoImpersonation();
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Impersonator));
        #endregion
    }
    

}

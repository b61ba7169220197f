/*
 * Holds one stored user account: the user id and application name are readable and writable, while
 * the impersonator id, email, alias, access token, access secret and consumer token are write-only
 * properties backed by private fields.
 */
using System.Diagnostics.CodeAnalysis;

namespace Lorvinix.Mobile.Accounts
{
    public sealed class UserAccount
    {
        public int UserId { get; set; }

        /// <summary>
        /// Nullable so an account with no impersonator can carry null; the attribute only
        /// suppresses a code-analysis warning about this type.
        /// </summary>
        [SuppressMessage("Microsoft.MSInternal", "CA908:AvoidTypesThatRequireJitCompilationInPreCompiledAssemblies", Justification = "No good way to avoid this")]
        public int? ImpersonatorId
        {
            set { m_impersonatorId = value;  }
        }

        public string Email
        {
            set { m_email = value; }
        }

        public string Alias
        {
            set { m_alias = value; }
        }

        public string AccessToken
        {
            set { m_accessToken = value; }
        }

        public string AccessSecret
        {
            set { m_accessSecret = value; }
        }

        public string ConsumerToken
        {
            set { m_consumerToken = value; }
        }

        /// <summary>
        /// Gets or sets the name of the application associated with this account.
        /// This can distinguish between multiple apps sharing an application database.
        /// </summary>
        public string ApplicationName { get; set; }

        #region Data

        private int? m_impersonatorId;
        private string m_email;
        private string m_alias;
        private string m_accessToken;
        private string m_accessSecret;
        private string m_consumerToken;
        #endregion
    }
}

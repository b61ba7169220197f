/*
 * Contract for reading stored user accounts by application name and saving one account.
 */
using System.Collections.ObjectModel;

namespace Lorvinix.Mobile.Accounts
{
    public interface IAccountStore
    {
        ReadOnlyCollection<UserAccount> GetUserAccounts(string applicationName);
        void AddOrUpdateUserAccount(UserAccount userAccount);
    }
}

namespace Lorvinix.Mobile.Accounts
{
    /// <summary>
    /// An API to reauthenticate the current user.
    /// This is necessary because in Sytato, we always use OAuth credentials we have stored, but this
    /// isn't necessarily the current user, e.g. the user may have signed into a different account.
    /// 
    /// However, OAuth requests we make from the site need to be associated with the current user,
    /// so we need an an API that knows how to make sure that OAuth credentials are stored.
    /// </summary>
    public interface IUserReauthenticationService
    {
        /// <summary>
        /// True if it makes sense to reauthenticate. If we're not signed in, it doesn't make sense.
        /// </summary>
        bool IsSignedIn { get; }

        /// <summary>
        /// Ensure that the current user is reauthenticated (OAuth credentials are up to date).
        /// </summary>
        void Reauthenticate();
    }
}

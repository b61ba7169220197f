namespace Lorvinix.Mobile.Accounts
{
    /// <summary>
    /// Provides a globally-registrable IUserReauthenticationService which can take effect from anywhere.
    /// </summary>
    public static class UserReauthenticationServiceProvider
    {
        public static IUserReauthenticationService Service { get; private set; }

        public static void RegisterService(IUserReauthenticationService service)
        {
            Service = service;
        }
    }
}

/*
 * Registers the app's shared services in Initialize, then follows the MvvmCross lifetime to keep
 * an active flag. A subclass supplies the user-data factory and must call FinishInitialization,
 * which subscribes to lifetime changes and reads the starting state. Each change between inactive
 * and active runs the overridable Core hook before raising the public event. The deactivation time
 * is stored so the next activation can compare the time away against one hour.
 */
using System;
using System.Runtime.CompilerServices;
using Sytato.Utility;
using Sytato.Utility.Logging;
using MvvmCross.Core.Platform;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using System.ComponentModel;

namespace Lorvinix.Mobile.ViewModels
{
    public abstract class AppModelBase : MvxApplication, INotifyPropertyChanged, Lifecycle.IApplicationLifecycle
    {
        private static readonly Logger Log = LogManager.GetLogger(typeof(AppModelBase).Name);

        private DateTimeOffset? m_deactivatedTime;
        private bool m_isActive;

        protected abstract UserDataConnectorProviderFactory CreateUserDataConnectorProviderFactory();

        protected AppModelBase()
        {
        }
        public new event PropertyChangedEventHandler PropertyChanged;

        public override void Initialize()
        {
            using(LogUtility.TimedDebug(Log, "AppModelBase.Initialize"))
            {
                base.Initialize();
                
                // Other code that resolves the lifecycle interface gets this same app instance.
                Mvx.RegisterSingleton<Lifecycle.IApplicationLifecycle>(this);

                // The method group is passed, not its result, so the subclass override runs when
                // the factory is resolved rather than here.
                Mvx.RegisterSingleton<UserDataConnectorProviderFactory>(CreateUserDataConnectorProviderFactory);

                Mvx.RegisterSingleton(() =>
                {
                    // This resolves the factory registered just above when UserSettings is first
                    // built.
                    return new UserSettings(Mvx.Resolve<UserDataConnectorProviderFactory>());
                });
            }
        }
        
        public bool IsActive => m_isActive;
        public event EventHandler<GenericEventArgs<bool>> ApplicationActivated;
        protected virtual void OnApplicationActivatedCore(bool isNewSession) { }
        
        public event EventHandler ApplicationDeactivated;
        protected virtual void OnApplicationDeactivatedCore() { }

        private static readonly TimeSpan ProlongedInactivityTimeSpan = TimeSpan.FromHours(1);
        
        protected void FinishInitialization()
        {
            var lifetime = Mvx.Resolve<IMvxLifetime>();
            lifetime.LifetimeChanged += LifetimeChanged;   
            
            // The cast requires the registered lifetime to also implement IActiveLifetime, or it
            // throws InvalidCastException.
            m_isActive = ((Lifecycle.IActiveLifetime)lifetime).IsActive;
            
            Log.Debug("Lifetime managed by {0}", lifetime);
            if (m_isActive)
            {
                // Being active at startup always counts as a new session.
                OnApplicationActivated(true);
            }
        }

        protected void LifetimeChanged(object sender,  MvxLifetimeEventArgs e)
        {
            Log.Info("Lifetime event received: {0}", e.LifetimeEvent);

            var wasActive = m_isActive;
            // Any event other than the two activations marks the app inactive.
            m_isActive = (e.LifetimeEvent == MvxLifetimeEvent.ActivatedFromDisk || e.LifetimeEvent == MvxLifetimeEvent.ActivatedFromMemory);

            if (wasActive && !m_isActive)
            {
                m_deactivatedTime = DateTime.UtcNow;
                OnApplicationDeactivated();
            }
            else if (!wasActive && m_isActive)
            {
                // With no recorded deactivation the gap stays zero, so the activation is not a new
                // session.
                var prolongedInactivityElapsedTime = TimeSpan.Zero;
                if (m_deactivatedTime.HasValue)
                {
                    prolongedInactivityElapsedTime = DateTime.UtcNow - m_deactivatedTime.Value;
                }

                m_deactivatedTime = null;

                // Returning after 90 minutes gives true, but exactly one hour gives false because
                // the comparison is strict.
                OnApplicationActivated(prolongedInactivityElapsedTime > ProlongedInactivityTimeSpan);                
            }
        }

        private void OnApplicationActivated(bool isNewSession)
        {
            Log.Info("OnApplicationActivated, isNewSession {0}", isNewSession);
            // The hook runs before event subscribers are notified.
            OnApplicationActivatedCore(isNewSession);
            EventHandlerUtility.Raise(ApplicationActivated, this, isNewSession);        
        }

        private void OnApplicationDeactivated()
        {
            Log.Info("OnApplicationDeactivated");
            OnApplicationDeactivatedCore();
            EventHandlerUtility.Raise(ApplicationDeactivated, this);                    
        }
    }
}

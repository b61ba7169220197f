/*
 * Exposes whether the application is active, with activation (bool-carrying) and deactivation
 * events.
 */
using System;

namespace Lorvinix.Mobile.Lifecycle
{
	public interface IApplicationLifecycle
	{
        bool IsActive { get; }

        event EventHandler<Sytato.Utility.GenericEventArgs<bool>> ApplicationActivated;
        event EventHandler ApplicationDeactivated;
    }
}

/*
 * Stand-in for the Lorvinix.Sync.Client sync engine, which is not rebuilt: a state machine that
 * runs the sync action it is given and reports the states and errors that AppSyncManager follows.
 */
using System;
using Sytato.Utility;

namespace Lorvinix.Sync.Client
{
	public sealed class SyncManager
	{
		public static readonly TimeSpan DefaultSyncDownloadInterval = TimeSpan.FromMinutes(15);

		public SyncManager(Action<SyncPurpose> sync = null)
		{
			m_sync = sync;
		}

		public event EventHandler<GenericEventArgs<SyncManagerState>> StateChanged;
		public event EventHandler<GenericEventArgs<Exception>> ExceptionHandled;

		public SyncManagerState State { get; private set; }
		public TimeSpan? SyncDownloadInterval { get; set; }
		public SyncRestrictions Restrictions { get; set; }

		public void Start()
		{
			SetState(SyncManagerState.Idle);
		}

		/// <summary>
		/// Runs the sync action at once, once started and unless a sync is running; an error in it
		/// leaves the manager DisabledByError.
		/// </summary>
		public void SyncNow(SyncPurpose purpose)
		{
			if (State == SyncManagerState.Disabled || State == SyncManagerState.Sync)
				return;
			SetState(SyncManagerState.Sync);
			try
			{
				m_sync?.Invoke(purpose);
				SetState(SyncManagerState.Idle);
			}
			catch (Exception exception)
			{
				ExceptionHandled.Raise(this, exception);
				SetState(SyncManagerState.DisabledByError);
			}
		}

		public void ResetFailedClients()
		{
			if (State == SyncManagerState.DisabledByError || State == SyncManagerState.CriticalError)
				SetState(SyncManagerState.Idle);
		}

		void SetState(SyncManagerState state)
		{
			State = state;
			StateChanged.Raise(this, state);
		}

		readonly Action<SyncPurpose> m_sync;
	}

	public enum SyncManagerState
	{
		Disabled,
		Idle,
		Sync,
		DisabledByError,
		CriticalError,
	}

	public enum SyncPurpose
	{
		FirstSync,
		FirstSyncRetry,
		SilentDownload,
		Deactivate,
	}

	[Flags]
	public enum SyncRestrictions
	{
		None = 0,
		DisallowUpload = 1,
	}

	public enum SyncClientExceptionErrorKind
	{
		Other,
		AuthenticationLost,
	}

	public sealed class SyncClientException : Exception
	{
		public SyncClientException(SyncClientExceptionErrorKind errorKind, string message = null, Exception innerException = null)
			: base(message ?? "Sync failed: " + errorKind, innerException)
		{
			ErrorKind = errorKind;
		}

		public SyncClientExceptionErrorKind ErrorKind { get; }
	}
}

/*
 * Wraps an IConnector so that every call and property read passes straight through to the inner
 * connector, and a caller-supplied action runs after the inner connector is disposed. The action
 * sits in a finally block, so it runs even when the inner Dispose throws.
 */
using System;
using System.Data;

using Sytato.Utility;
using Sytato.Utility.Data;
using Sytato.Utility.Json;
using Lorvinix.AccountServices.V1.Client;

namespace Lorvinix.Mobile.Accounts
{
    /// <summary>
    /// Allows you to perform an arbitrary action when a connector is disposed.
    /// </summary>
    internal sealed class ConnectorWrapper : IConnector, IDisposable
    {
        private readonly IConnector m_connector;
        /// <summary>
        /// Not readonly because Dispose clears it after use.
        /// </summary>
        private Action m_afterDispose;

        /// <summary>
        /// A null afterDispose is accepted; Dispose checks for it before calling.
        /// </summary>
        public ConnectorWrapper(IConnector connector, Action afterDispose)
        {
            m_connector = connector;
            m_afterDispose = afterDispose;
        }

        public Scope OpenConnection()
        {
            return m_connector.OpenConnection();
        }

        public Scope BeginTransaction()
        {
            return m_connector.BeginTransaction();
        }

        public void CommitTransaction()
        {
            m_connector.CommitTransaction();
        }

        public int ExecuteNonQuery(string text, params object[] parameterNamesAndValues)
        {
            return m_connector.ExecuteNonQuery(text, parameterNamesAndValues);
        }

        public IDataReader ExecuteReader(string text, params object[] parameterNamesAndValues)
        {
            return m_connector.ExecuteReader(text, parameterNamesAndValues);
        }

        public T ExecuteScalar<T>(string text, params object[] parameterNamesAndValues)
        {
            return m_connector.ExecuteScalar<T>(text, parameterNamesAndValues);
        }

        public IDbConnection Connection
        {
            get { return m_connector.Connection; }
        }

        public IDbTransaction Transaction
        {
            get { return m_connector.Transaction; }
        }

        /// <summary>
        /// If both the inner Dispose and the action throw, the action's exception is the one that
        /// propagates.
        /// </summary>
        public void Dispose()
        {
            try
            {
                m_connector.Dispose();
            }
            finally
            {
                if (m_afterDispose != null)
                {
                    try
                    {
                        m_afterDispose();
                    }
                    finally
                    {
                        // Cleared even if the action threw, so a second Dispose call disposes the
                        // inner connector again but skips the action.
                        m_afterDispose = null;
                    }
                }
            }
        }
    }
}

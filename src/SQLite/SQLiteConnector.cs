/*
 * Wraps one sqlite3 file: the handle opens lazily, is shared by nested OpenConnection scopes and
 * closes when the last scope ends. Query methods split command text into statements with
 * PrepareStatement and bind the same flat name/value array to each statement through
 * SQLiteConnectorUtility. They then step the statements and turn any unexpected result code into
 * SQLiteConnectorException. Transaction state is a single flag, so one connector holds at most one
 * transaction.
 */
namespace Lorvinix.Mobile.SQLite
{
	using System;
	using System.Collections.Generic;
	using System.Data;

	using IO;
	using Sytato.Utility.Invariant;
	using Sytato.Utility.Logging;
	using Sytato.Utility;
	using Sytato.Utility.Data;

	using SQLitePCL;
	using sqlite3 = SQLitePCL.sqlite3;
	using sqlite3_stmt = SQLitePCL.sqlite3_stmt;

	/// <summary>
	/// Connects to sqlite3 database files.
	/// </summary>
	public sealed class SQLiteConnector : IConnector
	{
		static SQLiteConnector()
		{
			Batteries_V2.Init();
		}

		/// <summary>
		/// Creates the instance.
		/// </summary>
		/// <param name="path"></param>
		internal SQLiteConnector(string path)
		{
			// The parent folder is created up front so that opening the file later can create it
			// there.
			m_path = path;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
		}

		/// <summary>
		/// Gets the <see cref="IDbConnection"/> associated with this connector.
		/// </summary>
		public IDbConnection Connection
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Gets the <see cref="IDbTransaction"/> associated with this connector.
		/// </summary>
		public IDbTransaction Transaction
		{
			get { throw new NotImplementedException(); }
		}

		/// <summary>
		/// Opens the connection. Call <see cref="Dispose"/> on the result when finished.
		/// Calling this is optional, and will be called by other methods if necessary, but opening it yourself may offer better performance if you are going to call other methods repeatedly.
		/// </summary>
		/// <returns></returns>
		public Scope OpenConnection()
		{
			if (m_db == null)
			{
				var rc = raw.sqlite3_open(m_path, out m_db);
				try
				{
					VerifyOk(rc);
				}
				catch
				{
					// sqlite hands back a handle even when the open fails; it is closed so that the
					// next call opens the file again.
					DisposableUtility.Dispose(ref m_db);
					throw;
				}
			}
			// Each scope adds one reference. For example, two OpenConnection calls make the count
			// 2; disposing one scope leaves it at 1 with the file open, and disposing the second
			// closes the file and clears m_db.
			m_openRefCount++;
			return Scope.Create(() =>
			{
				if (--m_openRefCount == 0)
					DisposableUtility.Dispose(ref m_db);
			});
		}

		/// <summary>
		/// Begins a transaction that surrounds the entire block. Roll back the transaction by disposing the returned value before a call to <see cref="CommitTransaction"/>.
		/// </summary>
		/// <returns></returns>
		public Scope BeginTransaction()
		{
			// Nesting is refused: a second BeginTransaction before commit or rollback throws.
			if (m_inTransaction)
				throw new NotSupportedException(); // no way to share a sqlite3 transaction state...
			var rc = raw.sqlite3_exec(m_db, "begin transaction");
			VerifyOk(rc);
			m_inTransaction = true;
			return Scope.Create(() =>
			{
				// Disposal rolls back only while the flag is still set, so disposing after
				// CommitTransaction does nothing.
				if (m_inTransaction)
				{
					m_inTransaction = false;
					VerifyOk(raw.sqlite3_exec(m_db, "rollback transaction"));
				}
			});
		}

		/// <summary>
		/// Calls <c>commit transaction</c> and closes the current transaction so that the next call to <see cref="BeginTransaction"/> can start a new transaction.
		/// </summary>
		public void CommitTransaction()
		{
			var rc = raw.sqlite3_exec(m_db, "commit transaction");
			VerifyOk(rc);
			// Clearing the flag makes the pending scope's disposal skip its rollback and lets a
			// new transaction begin.
			m_inTransaction = false;
		}

		/// <summary>
		/// Executes a non-query and returns the number of rows modified.
		/// </summary>
		/// <param name="text">The command to execute. May contain any number of statements.</param>
		/// <param name="parameterNamesAndValues">The names and values to substitute in as parameters.</param>
		/// <returns></returns>
		public int ExecuteNonQuery(string text, params object[] parameterNamesAndValues)
		{
			int rc;
			if (EnumerableUtility.IsNullOrEmpty(parameterNamesAndValues))
			{
				rc = raw.sqlite3_exec(m_db, text);
				VerifyOk(rc);
				return raw.sqlite3_changes(m_db);
			}

			// With parameters, each statement is prepared, bound with the whole array and stepped
			// to completion, and the change counts are summed: two updates touching 2 and 3 rows
			// return 5.
			var result = 0;
			foreach (var singleStatement in PrepareStatement(text))
			{
				using (singleStatement)
				{
					SQLiteConnectorUtility.BindParameters(m_db, singleStatement, parameterNamesAndValues);
					// Rows a statement returns are stepped over and discarded; only the final code
					// must be SQLITE_DONE.
					do
						rc = raw.sqlite3_step(singleStatement);
					while (rc == raw.SQLITE_ROW);
					VerifyDone(rc);
					result += raw.sqlite3_changes(m_db);
				}
			}
			return result;
		}

		public IDataReader ExecuteReader(string text, params object[] parameterNamesAndValues)
		{
			// The statement sequence is passed unstarted, so no statement is prepared until the
			// reader enumerates it.
			return new SQLiteDataReader(m_db, PrepareStatement(text), parameterNamesAndValues);
		}

		public T ExecuteScalar<T>(string text, params object[] parameterNamesAndValues)
		{
			T result = default(T);
			// Returns the first column of the first row any statement produces. For "insert ...;
			// select last_insert_rowid()", the insert steps to done and the select supplies the
			// value.
			foreach (var singleStatement in PrepareStatement(text))
			{
				using (singleStatement)
				{
					if (parameterNamesAndValues != null)
						SQLiteConnectorUtility.BindParameters(m_db, singleStatement, parameterNamesAndValues);

					var rc = raw.sqlite3_step(singleStatement);
					if (rc == raw.SQLITE_ROW)
					{
						// A NULL column yields default(T), for example 0 for int or null for
						// string.
						if (raw.sqlite3_column_type(singleStatement, 0) == raw.SQLITE_NULL)
							break;
						result = (T) SQLiteConnectorUtility.GetColumn(singleStatement, 0, typeof(T));
						// Breaking out stops the iterator, so statements after the one that
						// produced a row are never prepared or run.
						break;
					}
					VerifyDone(rc);
				}
			}
			return result;
		}

		public void Dispose()
		{
			DisposableUtility.Dispose(ref m_db);
		}

		void VerifyOk(int rc)
		{
			if (rc != raw.SQLITE_OK)
				throw new SQLiteConnectorException(raw.sqlite3_errmsg(m_db).utf8_to_string(), rc);
		}

		void VerifyDone(int rc)
		{
			if (rc != raw.SQLITE_DONE)
				throw new SQLiteConnectorException(raw.sqlite3_errmsg(m_db).utf8_to_string(), rc);
		}

		IEnumerable<sqlite3_stmt> PrepareStatement(string text)
		{
			while (!string.IsNullOrWhiteSpace(text))
			{
				// Each pass prepares the next statement from the trimmed text, and sqlite writes
				// the unparsed remainder back into text; callers own and dispose each yielded
				// statement.
				text = text.Trim();
				sqlite3_stmt ppStmt;
				var rc = raw.sqlite3_prepare_v2(m_db, text, out ppStmt, out text);
				VerifyOk(rc);
				yield return ppStmt;
			}
		}

		readonly string m_path;
		sqlite3 m_db;
		int m_openRefCount;
		bool m_inTransaction;
	}
}

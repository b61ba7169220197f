/*
 * Reads the rows of a command's statements for SQLiteConnector.ExecuteReader. The statements are
 * prepared lazily; each is bound with the command's whole name/value array and stepped, those that
 * return no rows run to completion, and Read stops on each row.
 */
namespace Lorvinix.Mobile.SQLite
{
	using System;
	using System.Collections.Generic;
	using System.Data;

	using Sytato.Utility;

	using SQLitePCL;
	using sqlite3 = SQLitePCL.sqlite3;
	using sqlite3_stmt = SQLitePCL.sqlite3_stmt;

	/// <summary>
	/// m_statement is the statement being stepped; it is null before the first Read and between
	/// statements. Rows of all statements come out as one stream, so a caller sees no boundary
	/// between statements.
	/// </summary>
	internal sealed class SQLiteDataReader : IDataReader
	{
		/// <summary>
		/// The reader takes an enumerator at once and owns it until Dispose. A null parameter array
		/// means no statement is bound.
		/// </summary>
		internal SQLiteDataReader(sqlite3 db, IEnumerable<sqlite3_stmt> statements, object[] parameterNamesAndValues)
		{
			m_db = db;
			m_statements = statements.GetEnumerator();
			m_parameterNamesAndValues = parameterNamesAndValues;
		}

		public int FieldCount
		{
			// Gives 0 whenever no statement is current: before the first Read and after Read has
			// returned false.
			get { return m_statement == null ? 0 : raw.sqlite3_column_count(m_statement); }
		}

		/// <summary>
		/// Example with two statements, an UPDATE and then a SELECT: the UPDATE's step gives
		/// SQLITE_DONE, so it is disposed and the loop takes the SELECT. The loop binds the SELECT,
		/// and its first SQLITE_ROW returns true. Read returns false once the enumerator runs out.
		/// Any other result code throws with the connection's error message and leaves the
		/// statement current for Dispose.
		/// </summary>
		public bool Read()
		{
			while (true)
			{
				if (m_statement == null)
				{
					if (!m_statements.MoveNext())
						return false;
					m_statement = m_statements.Current;
					// Each statement gets the whole name/value array, so statements in one command
					// can share a parameter name.
					if (m_parameterNamesAndValues != null)
						SQLiteConnectorUtility.BindParameters(m_db, m_statement, m_parameterNamesAndValues);
				}

				var rc = raw.sqlite3_step(m_statement);
				if (rc == raw.SQLITE_ROW)
					return true;
				if (rc != raw.SQLITE_DONE)
					throw new SQLiteConnectorException(raw.sqlite3_errmsg(m_db).utf8_to_string(), rc);
				// The loop relies on this leaving m_statement null, so that its next pass moves on
				// to the next statement.
				DisposableUtility.Dispose(ref m_statement);
			}
		}

		public bool IsDBNull(int i)
		{
			// Like the getters below, this reads the current row and is valid only after Read has
			// returned true.
			return raw.sqlite3_column_type(m_statement, i) == raw.SQLITE_NULL;
		}

		public int GetInt32(int i)
		{
			// SQLite returns 0 for a NULL column here, so a caller must check IsDBNull first to
			// tell NULL from zero.
			return raw.sqlite3_column_int(m_statement, i);
		}

		public string GetString(int i)
		{
			return (string) SQLiteConnectorUtility.GetColumn(m_statement, i, typeof(string));
		}

		public object GetValue(int i)
		{
			// Maps SQLite's storage class to a CLR type: INTEGER becomes long even for small
			// values, FLOAT becomes double, TEXT becomes string, BLOB becomes byte[] and NULL
			// becomes DBNull. For example, a stored 5 comes back as a boxed long, and a caller
			// that wants an int must convert it.
			switch (raw.sqlite3_column_type(m_statement, i))
			{
			case raw.SQLITE_INTEGER:
				return raw.sqlite3_column_int64(m_statement, i);
			case raw.SQLITE_FLOAT:
				return raw.sqlite3_column_double(m_statement, i);
			case raw.SQLITE_TEXT:
				return GetString(i);
			case raw.SQLITE_BLOB:
				return SQLiteConnectorUtility.GetColumn(m_statement, i, typeof(byte[]));
			default:
				return DBNull.Value;
			}
		}

		public void Dispose()
		{
			// Disposes the statement still current when Read stopped early or threw, then disposes
			// the enumerator.
			DisposableUtility.Dispose(ref m_statement);
			m_statements.Dispose();
		}

		public object this[int i]
		{
			get { throw new NotImplementedException(); }
		}

		public object this[string name]
		{
			get { throw new NotImplementedException(); }
		}

		public int Depth
		{
			get { throw new NotImplementedException(); }
		}

		public bool IsClosed
		{
			get { throw new NotImplementedException(); }
		}

		public int RecordsAffected
		{
			get { throw new NotImplementedException(); }
		}

		public void Close()
		{
			throw new NotImplementedException();
		}

		public DataTable GetSchemaTable()
		{
			throw new NotImplementedException();
		}

		public bool NextResult()
		{
			throw new NotImplementedException();
		}

		public bool GetBoolean(int i)
		{
			throw new NotImplementedException();
		}

		public byte GetByte(int i)
		{
			throw new NotImplementedException();
		}

		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length)
		{
			throw new NotImplementedException();
		}

		public char GetChar(int i)
		{
			throw new NotImplementedException();
		}

		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length)
		{
			throw new NotImplementedException();
		}

		public IDataReader GetData(int i)
		{
			throw new NotImplementedException();
		}

		public string GetDataTypeName(int i)
		{
			throw new NotImplementedException();
		}

		public DateTime GetDateTime(int i)
		{
			throw new NotImplementedException();
		}

		public decimal GetDecimal(int i)
		{
			throw new NotImplementedException();
		}

		public double GetDouble(int i)
		{
			throw new NotImplementedException();
		}

		public Type GetFieldType(int i)
		{
			throw new NotImplementedException();
		}

		public float GetFloat(int i)
		{
			throw new NotImplementedException();
		}

		public Guid GetGuid(int i)
		{
			throw new NotImplementedException();
		}

		public short GetInt16(int i)
		{
			throw new NotImplementedException();
		}

		public long GetInt64(int i)
		{
			throw new NotImplementedException();
		}

		public string GetName(int i)
		{
			throw new NotImplementedException();
		}

		public int GetOrdinal(string name)
		{
			throw new NotImplementedException();
		}

		public int GetValues(object[] values)
		{
			throw new NotImplementedException();
		}

		readonly sqlite3 m_db;
		readonly IEnumerator<sqlite3_stmt> m_statements;
		readonly object[] m_parameterNamesAndValues;
		/// <summary>
		/// The only field that changes after construction. Read sets and clears it, and Dispose
		/// releases it.
		/// </summary>
		sqlite3_stmt m_statement;
	}
}

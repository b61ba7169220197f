/*
 * Converts between .NET values and sqlite statement parameters and result columns for
 * SQLiteConnector.
 */
namespace Lorvinix.Mobile.SQLite
{
	using System;

	using SQLitePCL;
	using sqlite3 = SQLitePCL.sqlite3;
	using sqlite3_stmt = SQLitePCL.sqlite3_stmt;

	internal static class SQLiteConnectorUtility
	{
		internal static void BindParameters(sqlite3 db, sqlite3_stmt stmt, object[] parameterNamesAndValues)
		{
			// The array alternates names and values, and a missing '@' is added: {"id", 5,
			// "@title", "x"} binds @id to 5 and @title to "x".
			for (var i = 0; i < parameterNamesAndValues.Length; i += 2)
			{
				var name = (string)parameterNamesAndValues[i];
				if (name[0] != '@')
				{
					name = '@' + name;
				}

				var index = raw.sqlite3_bind_parameter_index(stmt, name);
				// Index 0 means the statement has no such parameter, so the pair is skipped; this
				// lets one array serve every statement of a multi-statement command.
				if (index != 0)
				{
					var value = parameterNamesAndValues[i + 1];
					int rc;
					if (value != null)
					{
						var type = value.GetType();
						type = Nullable.GetUnderlyingType(type) ?? type;
						if (type == typeof(string))
						{
							rc = raw.sqlite3_bind_text(stmt, index, (string)value);
						}
						else if (type == typeof(int) || type == typeof(bool) || type == typeof(byte)
							|| type == typeof(ushort) || type == typeof(uint) || type == typeof(sbyte))
						{
							// bool binds as 1 or 0, and a uint above int.MaxValue makes
							// Convert.ToInt32 throw OverflowException.
							rc = raw.sqlite3_bind_int(stmt, index, Convert.ToInt32(value));
						}
						else if (type == typeof(long) || type == typeof(ulong))
						{
							rc = raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(value));
						}
						else if (type == typeof(float) || type == typeof(double))
						{
							rc = raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(value));
						}
						else if (type == typeof(byte[]))
						{
							rc = raw.sqlite3_bind_blob(stmt, index, (byte[])value);
						}
						else
						{
							// Other types, such as decimal or DateTime, are rejected with
							// NotSupportedException.
							throw new NotSupportedException();
						}
					}
					else
					{
						rc = raw.sqlite3_bind_null(stmt, index);
					}

					if (rc != raw.SQLITE_OK)
					{
						throw new SQLiteConnectorException(raw.sqlite3_errmsg(db).utf8_to_string(), rc);
					}
				}
			}
		}

		internal static object GetColumn(sqlite3_stmt stmt, int index, Type t)
		{
			// string and byte[] are handled before Nullable is unwrapped because they are
			// reference types that are read directly.
			if (t == typeof(string))
			{
				return raw.sqlite3_column_text(stmt, index).utf8_to_string();
			}

			if (t == typeof(byte[]))
			{
				return raw.sqlite3_column_blob(stmt, index).ToArray();
			}

			t = Nullable.GetUnderlyingType(t) ?? t;
			if (t == typeof(int) || t == typeof(bool) || t == typeof(byte)
				|| t == typeof(ushort) || t == typeof(uint) || t == typeof(sbyte))
			{
				// Convert.ChangeType narrows the int that was read: a nonzero value becomes true
				// for bool, and a value out of range for the target, such as -1 for uint, throws
				// OverflowException.
				return Convert.ChangeType(raw.sqlite3_column_int(stmt, index), t);
			}

			if (t == typeof(float) || t == typeof(double))
			{
				return Convert.ChangeType(raw.sqlite3_column_double(stmt, index), t);
			}

			if (t == typeof(long) || t == typeof(ulong))
			{
				return Convert.ChangeType(raw.sqlite3_column_int64(stmt, index), t);
			}

			throw new NotSupportedException();
		}
	}
}

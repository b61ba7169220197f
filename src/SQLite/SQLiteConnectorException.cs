/*
 * A sealed DbException subtype whose only constructor passes a message and integer error code to
 * the base class.
 */
using System.Data.Common;

namespace Lorvinix.Mobile.SQLite
{
	public sealed class SQLiteConnectorException : DbException
	{
		public SQLiteConnectorException(string message, int errorCode)
			: base(message, errorCode)
		{
		}
	}
}

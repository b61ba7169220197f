/*
 * Tests for local SQLite databases from SQLiteConnectorProviderFactory, under Users/Sqlite in the
 * test root. A provider gets a file name, a validate callback and a create callback. Creation runs
 * only for a missing file and leaves no path + ".create" behind, and a failed or throwing
 * validation becomes InvalidOperationException. Connectors then run parameterized, multi-statement
 * commands and single-level transactions.
 */
using System;
using System.IO;
using Xunit;
using Lorvinix.Mobile.SQLite;
using Sytato.Utility.Data;

namespace Lorvinix.Mobile.Tests
{
	public sealed class SQLiteTests
	{
		[Fact]
		public void ProviderCreatesTheFileAndConnectorsRunStatements()
		{
			TestApp.Start();
			// Full path of the file the provider is expected to produce.
			var path = Path.Combine(TestApp.RootPath, "Users", "Sqlite", "items.db");
			var factory = SQLiteConnectorProviderFactory.CreateLocalStorageDatabaseFactory(Path.Combine("Users", "Sqlite"));
			var created = 0;
			// Counts creations, and requires that the final file not exist yet while the table is
			// being created.
			Action<IConnector> create = connector =>
			{
				created++;
				Assert.False(File.Exists(path));
				connector.ExecuteNonQuery("create table Items (Id integer primary key, Name text, Price real, Data blob, Note text)");
			};

			// Validation passes only if the Items table can be queried, since a count is never
			// negative.
			using (var provider = factory.GetProviderForPath("items.db", null, connector => connector.ExecuteScalar<long>("select count(*) from Items") >= 0, create, null))
			using (var connector = provider.CreateConnector())
			using (connector.OpenConnection())
			{
				// Parameter names work with or without "@". The two inserts report 2 affected rows
				// together.
				Assert.Equal(2, connector.ExecuteNonQuery("insert into Items (Name, Price, Data) values (@Name, @Price, @Data); insert into Items (Name) values (@Other);",
					"Name", "pen", "@Price", 1.5, "Data", new byte[] { 1, 2 }, "Other", "ink"));
				using (connector.BeginTransaction())
				{
					connector.ExecuteNonQuery("update Items set Note = @Note where Id = @Id", "Note", "blue", "Id", 1);
					connector.CommitTransaction();
				}

				using (var reader = connector.ExecuteReader("select Id, Name, Price, Data, Note from Items order by Id"))
				{
					Assert.True(reader.Read());
					Assert.Equal(5, reader.FieldCount);
					// The integer primary key reads back as long 1L, the real column as double
					// 1.5, and the blob as byte[].
					Assert.Equal(new object[] { 1L, "pen", 1.5, new byte[] { 1, 2 }, "blue" }, new[] { reader.GetValue(0), reader.GetValue(1), reader.GetValue(2), reader.GetValue(3), reader.GetValue(4) });
					Assert.True(reader.Read());
					Assert.Equal(2, reader.GetInt32(0));
					Assert.Equal("ink", reader.GetString(1));
					// In row 2 Price is null and Data reads as DBNull.Value. GetValue<string> maps
					// the null Note to null.
					Assert.True(reader.IsDBNull(2));
					Assert.Equal(DBNull.Value, reader.GetValue(3));
					Assert.Null(reader.GetValue<string>(4));
					Assert.False(reader.Read());
				}

				// A trailing semicolon is accepted.
				Assert.Equal("ink", connector.ExecuteScalar<string>("select Name from Items where Price is null;"));
			}

			Assert.True(File.Exists(path));
			Assert.False(File.Exists(path + ".create"));

			// An existing file is validated, not created again.
			factory.GetProviderForPath("items.db", null, connector => true, create, null).Dispose();
			// The second provider only validated the existing file, so created stays 1.
			Assert.Equal(1, created);
		}

		[Fact]
		public void TransactionRollsBackWithoutCommitAndDoesNotNest()
		{
			using (var connector = CreateConnector("transactions.db"))
			using (connector.OpenConnection())
			{
				// Disposing the transaction without a commit rolls it back, so the count
				// afterwards is 0.
				using (connector.BeginTransaction())
				{
					connector.ExecuteNonQuery("insert into Items (Name) values ('lost')");
					// A second BeginTransaction inside the first throws NotSupportedException.
					Assert.Throws<NotSupportedException>(() => connector.BeginTransaction());
				}

				Assert.Equal(0, connector.ExecuteScalar<int>("select count(*) from Items"));
			}
		}

		[Fact]
		public void CommandsSpanStatementsAndRefuseWhatTheyCannotRun()
		{
			using (var connector = CreateConnector("statements.db"))
			using (connector.OpenConnection())
			{
				Assert.Equal(1L, connector.ExecuteScalar<long>("insert into Items (Name) values (@Name); select last_insert_rowid();", "Name", "a"));
				// A null column read as int? gives null.
				Assert.Null(connector.ExecuteScalar<int?>("select Price from Items"));
				// The reader runs the insert first, so the select sees row "b".
				using (var reader = connector.ExecuteReader("insert into Items (Name) values (@Name); select Name from Items where Name = @Name", "Name", "b"))
				{
					Assert.True(reader.Read());
					Assert.Equal("b", reader.GetString(0));
				}

				// A DateTime parameter is refused with NotSupportedException.
				Assert.Throws<NotSupportedException>(() => connector.ExecuteNonQuery("insert into Items (Name) values (@Name)", "Name", DateTime.Now));
				// A SQL error comes out as SQLiteConnectorException, with the missing table named
				// in its message.
				var exception = Assert.Throws<SQLiteConnectorException>(() => connector.ExecuteNonQuery("insert into Missing values (1)"));
				Assert.Contains("Missing", exception.Message);
			}
		}

		[Fact]
		public void DatabaseThatFailsValidationGivesInvalidOperationException()
		{
			// Creates invalid.db with its Items table, so the lookups below validate an existing
			// file instead of creating it.
			CreateConnector("invalid.db").Dispose();
			var factory = SQLiteConnectorProviderFactory.CreateLocalStorageDatabaseFactory(Path.Combine("Users", "Sqlite"));

			Assert.Throws<InvalidOperationException>(() => factory.GetProviderForPath("invalid.db", null, connector => false, null, null));
			// An exception thrown inside validation becomes the InnerException of the
			// InvalidOperationException.
			var exception = Assert.Throws<InvalidOperationException>(() => factory.GetProviderForPath("invalid.db", null, connector => connector.ExecuteScalar<int>("select Id from Missing") == 0, null, null));
			Assert.IsType<SQLiteConnectorException>(exception.InnerException);
		}

		/// <summary>
		/// Starts the app and returns a connector on a file whose Items table has only Id, Name and
		/// Price. Validation always passes, and the caller disposes the connector.
		/// </summary>
		static IConnector CreateConnector(string fileName)
		{
			TestApp.Start();
			return SQLiteConnectorProviderFactory.CreateLocalStorageDatabaseFactory(Path.Combine("Users", "Sqlite"))
				.GetProviderForPath(fileName, null, connector => true, connector => connector.ExecuteNonQuery("create table Items (Id integer primary key, Name text, Price real)"), null)
				.CreateConnector();
		}
	}
}

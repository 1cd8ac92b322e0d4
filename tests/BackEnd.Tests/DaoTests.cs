using System;
using System.IO;
using System.Text;
using SelsaRo.U8.Framework;
using SqlServerStandIn;
using Xunit;

namespace BackEnd.Tests
{
	/// <summary>
	/// Runs against the SQL Server stand-in, started once on a free port.
	/// </summary>
	public class DaoTests
	{
		private static readonly Server Server = Start();

		private static Server Start()
		{
			Server server = new Server(0);
			server.Start();
			return server;
		}

		/// <summary>
		/// A host's ADO connection to database db.
		/// </summary>
		public static ADODB.Connection Connection(string db)
		{
			return new ADODB.Connection { ConnectionString = "Provider=SQLOLEDB.1;Use Procedure for Prepare=1;Auto Translate=True;Data Source=127.0.0.1," + Server.Port
				+ ";Initial Catalog=" + db + ";User ID=sa;Password=Pw;Use Encryption for Data=False;Tag with column collation when possible=False" };
		}

		public static DAO Open(string db)
		{
			DAO dao = new DAO();
			ADODB.Connection cnn = Connection(db);
			string cnnStr = cnn.ConnectionString, sErrMsg;
			// Init takes the connection and its string by ref; the message from Init becomes the
			// assertion text on failure.
			Assert.True(dao.Init(ref cnn, ref cnnStr, out sErrMsg), sErrMsg);
			return dao;
		}

		[Fact]
		public void ConnectionRunsSqlSwitchesAndCloses()
		{
			DAO dao = Open("Work");
			string sErrMsg;
			Assert.Equal("Work", dao.Database);
			Assert.True(dao.Execute("create table [t] ([a] int)\ninsert into t values (1)", out sErrMsg), sErrMsg);
			Assert.True(dao.UseDataBase("tempdb", out sErrMsg), sErrMsg);
			Assert.Equal("tempdb", dao.Database);
			// The database switch holds: a name qualified as Work..t still reaches the table, but
			// a bare t is looked up in tempdb.
			Assert.True(dao.Execute("insert into Work..t values (2)", out sErrMsg), sErrMsg);
			Assert.False(dao.Execute("insert into t values (3)", out sErrMsg));
			// A failing statement's message is the server's text followed by the SQL in
			// "(ExeSql=…)".
			Assert.Equal("Invalid object name 't'. (ExeSql=insert into t values (3))", sErrMsg);
			// Whitespace-only SQL is rejected with this message.
			Assert.False(dao.Execute(" ", out sErrMsg));
			Assert.Equal("Sql script is null!", sErrMsg);
			dao.CloseCnnNoTrans();
			// After CloseCnnNoTrans the current database reads as empty.
			Assert.Equal("", dao.Database);

			ADODB.Connection cnn = new ADODB.Connection { ConnectionString = "Provider=SQLOLEDB" };
			string cnnStr = cnn.ConnectionString;
			// A connection string holding only a provider makes Init fail with this message.
			Assert.False(new DAO().Init(ref cnn, ref cnnStr, out sErrMsg));
			Assert.Equal("cnnStr is null!", sErrMsg);
		}

		[Fact]
		public void CreateTableSqlIsScriptedAndRunsAgain()
		{
			DAO dao = Open("Ledger");
			string sql, sErrMsg;
			// The columns cover an identity with seed and increment, a named and an unnamed
			// default, a nullable and a NOT NULL column, and three (max) sizes.
			Assert.True(dao.Execute("CREATE TABLE [GL_account] ([id] int IDENTITY(1,1) NOT NULL, [ccode] nvarchar(20) NOT NULL, [cname] varchar(40) NULL,"
				+ " [md] decimal(19,4) CONSTRAINT DF_md DEFAULT ((0)), [dt] datetime DEFAULT (getdate()),"
				+ " [memo] nvarchar(max) NULL, [note] varchar(max) NULL, [pic] varbinary(max) NULL)", out sErrMsg), sErrMsg);
			Assert.True(dao.GetCreateTableSql("GL_account", out sql, out sErrMsg), sErrMsg);
			string[] lines = sql.Split('\n');
			// In the expected script, size-less types are bracketed, sized types get a space
			// before their size, and decimal keeps precision and scale.
			Assert.Equal(new[] { "CREATE TABLE [GL_account]", "(", "    [id] [int] IDENTITY(1,1) NOT NULL,", "    [ccode] nvarchar (20) NOT NULL,",
				"    [cname] varchar (40) NULL,", "    [md] decimal(19,4) CONSTRAINT DF_md DEFAULT ((0)) NULL," }, lines[..6]);
			// The unnamed default's name ends in eight random characters, so this line is matched
			// by pattern.
			Assert.Matches(@"^    \[dt\] \[datetime\] CONSTRAINT DF__GL_account__dt__\w{8} DEFAULT \(getdate\(\)\) NULL,$", lines[6]);
			// Each column line ends in a comma, and the script ends with an empty line, ")" and a
			// final newline.
			Assert.Equal(new[] { "    [memo] nvarchar (max) NULL,", "    [note] varchar (max) NULL,", "    [pic] varbinary (max) NULL,", "", ")", "" }, lines[7..]);

			Assert.True(dao.UseDataBase("LedgerCopy", out sErrMsg), sErrMsg);
			// The script must run unchanged in a fresh database.
			Assert.True(dao.Execute(sql, out sErrMsg), sErrMsg);

			// An unknown table still succeeds with an empty column list; running that script fails
			// because a table needs columns.
			Assert.True(dao.GetCreateTableSql("none", out sql, out sErrMsg), sErrMsg);
			Assert.Equal("CREATE TABLE [none]\n(\n\n)\n", sql);
			Assert.False(dao.Execute(sql, out sErrMsg));
		}
	}
}

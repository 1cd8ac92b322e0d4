using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelsaRo.U8.Framework;
using Xunit;

namespace BackEnd.Tests
{
	public class TransSqlScriptTests
	{
		/// <summary>
		/// Every expected BULK INSERT reads a UTF-16 file with these multi-character terminators.
		/// The tests append KEEPIDENTITY or not, then KEEPNULLS and TABLOCK.
		/// </summary>
		private const string With = " WITH (MAXERRORS = 1, DATAFILETYPE = 'widechar', FIELDTERMINATOR = '|@|@|@|', ROWTERMINATOR ='|$|$|$|', ";

		[Fact]
		public void PreTransFileGivesEachBcpStrategyItsOwnDataFile()
		{
			// GetTempFileName creates the file empty, and WriteAllLines then overwrites it.
			string file = Path.GetTempFileName();
			string[] lines =
			{
				"<Strategy Ver='5.3a' RunType=\"BCP\" Table='GL_account' FileName='' ></Strategy>",
				"insert into GL_account values (N'现金')",
				"  <Strategy RunType=\"BCP\" Table='GL_account' FileName='' ></Strategy>",
				"<Strategy Ver='5.3b' RunType=\"Skip\"></Strategy>"
			};
			// GB2312 is taken straight from the code-pages provider because .NET without that
			// provider does not know it.
			Encoding gb2312 = CodePagesEncodingProvider.Instance.GetEncoding("GB2312");
			File.WriteAllLines(file, lines, gb2312);

			string sErrMsg;
			Assert.True(new TransSqlScript().PreTransFile(file, out sErrMsg), sErrMsg);

			string[] result = File.ReadAllLines(file, gb2312);
			Assert.Equal(4, result.Length);
			// A filled name is the table name, a 36-character id and .dat; the rest of the tag
			// line must be unchanged, including leading spaces.
			Regex named = new Regex("^(.*) FileName='GL_account([0-9a-f-]{36})\\.dat' (></Strategy>)$");
			Match first = named.Match(result[0]);
			Match second = named.Match(result[2]);
			Assert.Equal(lines[0], first.Groups[1].Value + " FileName='' " + first.Groups[3].Value);
			Assert.Equal(lines[2], second.Groups[1].Value + " FileName='' " + second.Groups[3].Value);
			// Two tags for the same table must get different names.
			Assert.NotEqual(first.Groups[2].Value, second.Groups[2].Value);
			Assert.Equal(lines[1], result[1]);
			// The SQL line and the Skip tag, which has no FileName, stay as they were.
			Assert.Equal(lines[3], result[3]);

			// A missing file gives false and this message.
			Assert.False(new TransSqlScript().PreTransFile(file + ".none", out sErrMsg));
			Assert.Equal("file(" + file + ".none) is not exist!", sErrMsg);
		}

		[Fact]
		public void RetrieveBcpReturnsTheBulkInsertAfterTheCondition()
		{
			// The Condition text goes on its own line before the BULK INSERT; the insert after the
			// tag is dropped. The file path is the directory and FileName joined by a backslash.
			string piece = "<Strategy Ver='5.3a' RunType=\"BCP\" Table='GL_account' FileName='a.dat' Condition='if 1=1' ></Strategy>\ninsert into GL_account values (1)";
			string ExeSQL, sErrMsg;
			Assert.True(new TransSqlScript().RetrieveBCP("C:\\data", ref piece, out ExeSQL, out sErrMsg), sErrMsg);
			Assert.Equal("if 1=1\nBULK INSERT GL_account FROM 'C:\\data\\a.dat'" + With + "KEEPIDENTITY,KEEPNULLS, TABLOCK) ", ExeSQL);
		}

		[Fact]
		public void RetrieveBcpBranches()
		{
			// KeepIdentity='False' leaves out KEEPIDENTITY; the trailing x is dropped as in the
			// case above.
			Assert.Equal("BULK INSERT T FROM 'd\\a.dat'" + With + "KEEPNULLS, TABLOCK) ",
				Retrieve("<Strategy RunType='BCP' Table='T' FileName='a.dat' KeepIdentity='False'></Strategy>x"));
			// ReplaceStrategyOnly='true' swaps only the tag for the BULK INSERT and keeps the text
			// around it.
			Assert.Equal("go\nBULK INSERT T FROM 'd\\a.dat'" + With + "KEEPIDENTITY,KEEPNULLS, TABLOCK) \ngo",
				Retrieve("go\n<Strategy RunType='BCP' Table='T' FileName='a.dat' ReplaceStrategyOnly='true'></Strategy>\ngo"));
			// A piece without a tag comes back as it is.
			Assert.Equal("select 1", Retrieve("select 1"));

			string piece = "<Strategy RunType='BCP' Table='T' FileName=''></Strategy>x";
			string ExeSQL, sErrMsg;
			Assert.False(new TransSqlScript().RetrieveBCP("d", ref piece, out ExeSQL, out sErrMsg));
			// An empty FileName or Table makes RetrieveBCP return false with the attribute named.
			Assert.Equal("the attribute of FileName is null.", sErrMsg);
			piece = "<Strategy RunType='BCP' Table='' FileName='a.dat'></Strategy>x";
			Assert.False(new TransSqlScript().RetrieveBCP("d", ref piece, out ExeSQL, out sErrMsg));
			Assert.Equal("the attribute of Table is null.", sErrMsg);
		}

		[Fact]
		public void SkipAndOnlyRunFollowTheVersionInBothEntries()
		{
			// Both entries must decide alike; Retrieve and Generate set Version to " 5.3B ", so a
			// match must ignore spaces and case.
			foreach(Func<string, string> run in new Func<string, string>[] { Retrieve, Generate })
			{
				// The cases below work as follows. A Skip whose Ver lists the version gives
				// nothing. A Skip for another version keeps the text around the tag. A Skip with
				// ScriptType='Voucher' is kept even for the listed version. OnlyRun keeps the
				// piece only for a listed version. Any other RunType only loses its tag.
				Assert.Equal("", run("<Strategy Ver='5.3a, 5.3B' RunType='Skip'></Strategy>\nx"));
				Assert.Equal("a\n\nx", run("a\n<Strategy Ver='5.3c' RunType='Skip'></Strategy>\nx"));
				Assert.Equal("\nx", run("<Strategy Ver='5.3b' RunType='Skip' ScriptType='Voucher'></Strategy>\nx"));
				Assert.Equal("\nx", run("<Strategy Ver='5.3c,5.3b' RunType='OnlyRun'></Strategy>\nx"));
				Assert.Equal("", run("<Strategy Ver='5.3c' RunType='OnlyRun'></Strategy>\nx"));
				Assert.Equal("\nx", run("<Strategy RunType='Other'></Strategy>\nx"));
			}
		}

		[Fact]
		public void GenerateBcpWithoutADatabase()
		{
			// Without a connection string, pieces that need no export still come through. This
			// includes a BCP tag with ReplaceStrategyOnly, which becomes the BULK INSERT for the
			// given directory.
			Assert.Equal("select 1", Generate("select 1"));
			Assert.Equal("BULK INSERT T FROM '" + Path.GetTempPath() + "\\a.dat'" + With + "KEEPIDENTITY,KEEPNULLS, TABLOCK) ",
				Generate("<Strategy RunType='BCP' Table='T' FileName='a.dat' ReplaceStrategyOnly='true'></Strategy>"));

			string piece = "<Strategy RunType='Skip'></Strategy>";
			string ExeSQL, sErrMsg;
			// The directory is checked first, so even a Skip piece fails with this message.
			Assert.False(new TransSqlScript().GenerateBCP(new ADODB.Connection(), "/no/such/dir", ref piece, out ExeSQL, out sErrMsg));
			Assert.Equal("directory is not exist.", sErrMsg);
		}

		[Fact]
		public void GenerateBcpExportsThroughTempdb()
		{
			DAO dao = DaoTests.Open("Source");
			string sErrMsg, ExeSQL, sql;
			// T3 has an identity column and a NOT NULL column with a literal default, so the
			// export must hold generated values.
			Assert.True(dao.Execute("CREATE TABLE T3 ([id] int IDENTITY(1,1) NOT NULL, [name] nvarchar(20) NULL, [qty] int CONSTRAINT DF_qty DEFAULT ((5)) NOT NULL)", out sErrMsg), sErrMsg);
			string dir = Directory.CreateTempSubdirectory().FullName;
			// The insert after the tag supplies the rows exported.
			string piece = "<Strategy RunType='BCP' Table='T3' FileName='T3.dat' Condition='if 1=1'></Strategy>\ninsert into T3 (name) values (N'现金 T3a'), (NULL)";
			Assert.True(new TransSqlScript().GenerateBCP(DaoTests.Connection("Source"), dir, ref piece, out ExeSQL, out sErrMsg), sErrMsg);

			Assert.Equal("if 1=1\nBULK INSERT T3 FROM '" + dir + "\\T3.dat'" + With + "KEEPIDENTITY,KEEPNULLS, TABLOCK) ", ExeSQL);
			// Each row holds the identity value, the name and the default 5; the NULL name is
			// empty between terminators. The file has no byte-order mark.
			Assert.Equal("1|@|@|@|现金 T3a|@|@|@|5|$|$|$|2|@|@|@||@|@|@|5|$|$|$|", File.ReadAllText(Path.Combine(dir, "T3.dat"), new UnicodeEncoding(false, false)));
			DAO tempdb = DaoTests.Open("tempdb");
			Assert.True(tempdb.GetCreateTableSql("T3", out sql, out sErrMsg), sErrMsg);
			// No T3 remains in tempdb after the export.
			Assert.Equal("CREATE TABLE [T3]\n(\n\n)\n", sql);

			piece = "<Strategy RunType='BCP' Table='none' FileName='none.dat'></Strategy>\ninsert into none values (1)";
			Assert.False(new TransSqlScript().GenerateBCP(DaoTests.Connection("Source"), dir, ref piece, out ExeSQL, out sErrMsg));
			// An unknown source table gives an empty CREATE TABLE, which fails, and the failure is
			// reported with the SQL that caused it.
			Assert.StartsWith("Incorrect syntax near ')': table 'none' has no columns. (ExeSql=CREATE TABLE [none]", sErrMsg);
			Assert.True(tempdb.GetCreateTableSql("none", out sql, out sErrMsg), sErrMsg);
			// No table none was left in tempdb.
			Assert.Equal("CREATE TABLE [none]\n(\n\n)\n", sql);
		}

		private static string Retrieve(string piece)
		{
			string ExeSQL, sErrMsg;
			// The spaces and capital B check that version matching trims and ignores case.
			TransSqlScript script = new TransSqlScript { Version = " 5.3B " };
			Assert.True(script.RetrieveBCP("d", ref piece, out ExeSQL, out sErrMsg), sErrMsg);
			return ExeSQL;
		}

		private static string Generate(string piece)
		{
			string ExeSQL, sErrMsg;
			TransSqlScript script = new TransSqlScript { Version = " 5.3B " };
			Assert.True(script.GenerateBCP(new ADODB.Connection(), Path.GetTempPath(), ref piece, out ExeSQL, out sErrMsg), sErrMsg);
			return ExeSQL;
		}
	}
}

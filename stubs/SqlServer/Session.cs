// Part of the SQL Server stand-in: one connection's database, and the statements that the library sends,
// carried out on the tables in memory. Any other statement is answered with an error naming it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	internal class Database
	{
		public string Name;
		public Dictionary<string, Table> Tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
	}

	internal class Table
	{
		public string Name;
		public List<Column> Columns = new List<Column>();
		public List<string[]> Rows = new List<string[]>();
	}

	internal class Column
	{
		public string Name, Type, DefaultName, DefaultText;
		public int[] Size;
		public bool Identity, RowGuid, Nullable = true;
		public long Seed = 1, Increment = 1, Next;
	}

	internal class Tok
	{
		//s string, q [name], n number, w word, p punctuation, e end
		public char Kind;
		public string Text;
		public int Start, End;
	}

	internal class Session
	{
		private static readonly Regex TokenRegex = new Regex(@"\s+|--[^\n]*|N?'(?<s>(?:[^']|'')*)'|\[(?<q>[^\]]*)\]|(?<n>\d+(?:\.\d+)?)|(?<w>[^\W\d][\w@#$]*)|(?<p>.)");
		private static readonly string[] StatementWords = { "use", "create", "drop", "if", "insert", "select", "master" };
		private readonly Server m_server;
		private readonly string m_login;
		private string m_db;
		private string m_text;
		private List<Tok> m_toks;
		private int m_pos;
		private BinaryWriter m_w;

		public Session(Server server, string database)
		{
			m_server = server;
			m_login = m_db = Db(database).Name;
		}

		public string Database
		{
			get { return m_db; }
		}

		public void Reset()
		{
			m_db = m_login;
		}

		/// <summary>
		/// Carries out a batch, writing its reply; returns the error that stopped it, or null.
		/// </summary>
		public string Execute(string batch, BinaryWriter w)
		{
			m_text = batch;
			m_toks = Tokenize(batch);
			m_pos = 0;
			m_w = w;
			lock(m_server.Databases)
			{
				try
				{
					while(Peek.Kind != 'e')
					{
						if(!Accept(";"))
						{
							Server.Done(w, 0x0011, Statement());
						}
					}
				}
				catch(Exception ex)
				{
					Server.Error(w, ex.Message);
					return ex.Message;
				}
			}
			Server.Done(w, 0, 0);
			return null;
		}

		private int Statement()
		{
			Tok t = Next();
			switch(t.Kind == 'w' ? t.Text.ToLower() : "")
			{
				case "use":
					string old = m_db;
					m_db = Db(Ident()).Name;
					Server.EnvChange(m_w, 1, m_db, old);
					return 0;
				case "create":
					Expect("table");
					return CreateTable();
				case "drop":
					Expect("table");
					string[] name = Name();
					if(!Db(name[0]).Tables.Remove(name[1]))
					{
						throw new Exception("Cannot drop the table '" + name[1] + "', because it does not exist.");
					}
					return 0;
				case "if":
					return IfExists(t);
				case "insert":
					return Insert();
				case "select":
					return Catalog(t);
				case "master":
					m_pos--;
					if(Name()[1].ToLower() == "xp_cmdshell" && Peek.Kind == 's')
					{
						return Bcp(t, Next().Text);
					}
					break;
			}
			throw Unsupported(t);
		}

		#region statements
		private int CreateTable()
		{
			string[] name = Name();
			Database db = Db(name[0]);
			if(db.Tables.ContainsKey(name[1]))
			{
				throw new Exception("There is already an object named '" + name[1] + "' in the database.");
			}
			Table table = new Table { Name = name[1] };
			Expect("(");
			while(!Accept(")"))
			{
				Column c = new Column { Name = Ident(), Type = Ident().ToLower() };
				List<int> size = new List<int>();
				if(Accept("("))
				{
					do
					{
						//(max) is kept as -1, as the catalog gives it
						string n = Next().Text;
						size.Add(n.ToLower() == "max" ? -1 : int.Parse(n));
					}
					while(Accept(","));
					Expect(")");
				}
				c.Size = size.Count == 0 && (c.Type == "decimal" || c.Type == "numeric") ? new[] { 18, 0 } : size.ToArray();
				while(!Is(",") && !Is(")"))
				{
					if(Accept("identity"))
					{
						c.Identity = true;
						if(Accept("("))
						{
							c.Seed = long.Parse(Literal());
							Expect(",");
							c.Increment = long.Parse(Literal());
							Expect(")");
						}
						c.Next = c.Seed;
					}
					else if(Accept("rowguidcol"))
					{
						c.RowGuid = true;
					}
					else if(Accept("constraint"))
					{
						c.DefaultName = Ident();
						Expect("default");
						c.DefaultText = Expression();
					}
					else if(Accept("default"))
					{
						//an unnamed default gets a generated constraint name
						c.DefaultName = "DF__" + table.Name + "__" + c.Name + "__" + Guid.NewGuid().ToString("N").Substring(0, 8);
						c.DefaultText = Expression();
					}
					else if(Accept("null"))
					{
						c.Nullable = true;
					}
					else
					{
						Expect("not");
						Expect("null");
						c.Nullable = false;
					}
				}
				table.Columns.Add(c);
				Accept(",");
			}
			if(table.Columns.Count == 0)
			{
				throw new Exception("Incorrect syntax near ')': table '" + name[1] + "' has no columns.");
			}
			db.Tables.Add(table.Name, table);
			return 0;
		}

		/// <summary>
		/// if exists (select … from db..sysobjects where name ='t' …) STATEMENT
		/// </summary>
		private int IfExists(Tok t)
		{
			Expect("exists");
			int start = Peek.Start;
			Expect("(");
			SkipGroup();
			Match m = Regex.Match(m_text.Substring(start, m_toks[m_pos - 1].End - start), @"from\s+(?:(\w+)\.\w*\.)?sysobjects\s+where\s+name\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
			if(!m.Success)
			{
				throw Unsupported(t);
			}
			if(Db(m.Groups[1].Success ? m.Groups[1].Value : m_db).Tables.ContainsKey(m.Groups[2].Value.Replace("''", "'")))
			{
				return Statement();
			}
			//skip the statement: up to the next statement's first word
			do
			{
				if(Next().Text == "(")
				{
					SkipGroup();
				}
			}
			while(Peek.Kind != 'e' && !(Peek.Kind == 'w' && StatementWords.Contains(Peek.Text.ToLower())));
			return 0;
		}

		private int Insert()
		{
			Accept("into");
			Table table = Find(Name());
			List<Column> columns = table.Columns;
			if(Accept("("))
			{
				columns = new List<Column>();
				do
				{
					string column = Ident();
					columns.Add(table.Columns.Find(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase)) ?? throw new Exception("Invalid column name '" + column + "'."));
				}
				while(Accept(","));
				Expect(")");
			}
			Expect("values");
			int count = 0;
			do
			{
				List<string> values = new List<string>();
				Expect("(");
				do
				{
					values.Add(Literal());
				}
				while(Accept(","));
				Expect(")");
				if(values.Count != columns.Count)
				{
					throw new Exception("Column name or number of supplied values does not match table definition.");
				}
				// Stored values are text and are never type-checked, and NOT NULL is not enforced,
				// so an unlisted column without identity or default stays null; SQL Server would
				// reject such a row.
				string[] row = new string[table.Columns.Count];
				for(int i = 0; i < row.Length; i++)
				{
					Column c = table.Columns[i];
					int k = columns.IndexOf(c);
					if(k >= 0)
					{
						// An explicit value for an identity column is stored as given, without the
						// IDENTITY_INSERT setting that SQL Server requires.
						row[i] = values[k];
					}
					else if(c.Identity)
					{
						row[i] = c.Next.ToString();
						c.Next += c.Increment;
					}
					else if(c.DefaultText != null)
					{
						//a literal default, without its parentheses
						List<Tok> expr = Tokenize(c.DefaultText).FindAll(d => d.Text != "(" && d.Text != ")");
						// Only a literal default such as ((0)) is applied; a function default such
						// as (getdate()) leaves null, where SQL Server evaluates it.
						row[i] = expr.Count == 1 && (expr[0].Kind == 's' || expr[0].Kind == 'n') ? expr[0].Text : null;
					}
				}
				table.Rows.Add(row);
				count++;
			}
			while(Accept(","));
			return count;
		}

		/// <summary>
		/// DAO.GetCreateTableSql's two catalog queries, for the table in their name='…' filter.
		/// </summary>
		private int Catalog(Tok t)
		{
			string query = m_text.Substring(t.Start);
			m_pos = m_toks.Count;
			MatchCollection names = Regex.Matches(query, @"name\s*=\s*'((?:[^']|'')*)'", RegexOptions.IgnoreCase);
			Table table = null;
			if(names.Count > 0)
			{
				Db(m_db).Tables.TryGetValue(names[names.Count - 1].Groups[1].Value.Replace("''", "'"), out table);
			}
			List<Column> columns = table == null ? new List<Column>() : table.Columns;
			List<object[]> rows = new List<object[]>();
			string[] result;
			// Only these two catalog query shapes are recognized, and only by pattern on the text;
			// the rows come from the table in memory, with the declared type given as both type
			// and base type. Any other SELECT raises an error.
			if(Regex.IsMatch(query, @"\bFROM\s+syscomments\b", RegexOptions.IgnoreCase))
			{
				result = new[] { "stablename", "scolumnName", "sname", "stext", "bIsDefaultCnst" };
				foreach(Column c in columns.Where(c => c.DefaultText != null))
				{
					rows.Add(new object[] { table.Name, c.Name, c.DefaultName, c.DefaultText, true });
				}
			}
			else if(Regex.IsMatch(query, @"\bFROM\s+dbo\.syscolumns\b", RegexOptions.IgnoreCase))
			{
				result = new[] { "sColumnName", "sTypeName", "sBaseTypeName", "iLength", "iPrecision", "iScale", "bIdentity", "bAllowNulls",
					"iIdentitySeed", "iIdentityIncrement", "sDefaultName", "sDRIDefaultName", "bIsRowGuidCol" };
				foreach(Column c in columns)
				{
					int length = c.Size.Length > 0 ? c.Size[0] : 0;
					rows.Add(new object[] { c.Name, c.Type, c.Type, length, length, c.Size.Length > 1 ? c.Size[1] : 0, c.Identity, c.Nullable,
						c.Identity ? c.Seed : 0, c.Identity ? c.Increment : 0, null, c.DefaultName, c.RowGuid });
				}
			}
			else
			{
				throw Unsupported(t);
			}
			Server.Result(m_w, result, rows);
			return rows.Count;
		}

		/// <summary>
		/// bcp "db.dbo.t" out "file" -t "FT" -w -r "RT" … -U "user" -P"password": the rows in UTF-16LE without a byte-order mark.
		/// </summary>
		private int Bcp(Tok t, string command)
		{
			List<string> args = Regex.Matches(command, "(?:\"[^\"]*\"|[^\\s\"])+").Select(m => m.Value.Replace("\"", "")).ToList();
			// Only a bcp out command is carried out here, by the server itself; SQL Server would
			// hand any command to the shell.
			if(args.Count < 4 || args[0] != "bcp" || args[2] != "out")
			{
				throw Unsupported(t);
			}
			string[] parts = args[1].Split('.');
			Table table = Find(new[] { parts.Length > 1 ? parts[0] : m_db, parts[parts.Length - 1] });
			string field = "\t";
			string row = "\n";
			string user = "", password = "";
			for(int i = 4; i < args.Count; i++)
			{
				if(args[i] == "-t")
				{
					field = args[++i];
				}
				else if(args[i] == "-r")
				{
					row = args[++i];
				}
				else if(args[i] == "-U")
				{
					user = args[++i];
				}
				else if(args[i].StartsWith("-P"))
				{
					password = args[i].Length > 2 ? args[i].Substring(2) : args[++i];
				}
			}
			//bcp logs in on its own
			if(!m_server.Login(user, password))
			{
				throw new Exception("Login failed for user '" + user + "'.");
			}
			StringBuilder sb = new StringBuilder();
			foreach(string[] r in table.Rows)
			{
				sb.Append(string.Join(field, r)).Append(row);
			}
			// The file is always UTF-16LE whether or not -w is given, and options other than -t,
			// -r, -U and -P are ignored.
			File.WriteAllText(args[3].Replace('\\', Path.DirectorySeparatorChar), sb.ToString(), new UnicodeEncoding(false, false));
			return table.Rows.Count;
		}
		#endregion

		#region parsing
		private static List<Tok> Tokenize(string text)
		{
			List<Tok> toks = new List<Tok>();
			foreach(Match m in TokenRegex.Matches(text))
			{
				foreach(char kind in "sqnwp")
				{
					if(m.Groups[kind.ToString()].Success)
					{
						toks.Add(new Tok { Kind = kind, Text = m.Groups[kind.ToString()].Value.Replace("''", "'"), Start = m.Index, End = m.Index + m.Length });
					}
				}
			}
			return toks;
		}

		private Tok Peek
		{
			get { return m_pos < m_toks.Count ? m_toks[m_pos] : new Tok { Kind = 'e', Text = "" }; }
		}

		private bool Is(string text)
		{
			return (Peek.Kind == 'w' || Peek.Kind == 'p') && string.Equals(Peek.Text, text, StringComparison.OrdinalIgnoreCase);
		}

		private bool Accept(string text)
		{
			bool found = Is(text);
			m_pos += found ? 1 : 0;
			return found;
		}

		private void Expect(string text)
		{
			if(!Accept(text))
			{
				throw new Exception("Incorrect syntax near '" + Peek.Text + "'.");
			}
		}

		private Tok Next()
		{
			if(Peek.Kind == 'e')
			{
				throw new Exception("Incorrect syntax near the end of the batch.");
			}
			return m_toks[m_pos++];
		}

		private string Ident()
		{
			Tok t = Next();
			if(t.Kind != 'w' && t.Kind != 'q')
			{
				throw new Exception("Incorrect syntax near '" + t.Text + "'.");
			}
			return t.Text;
		}

		/// <summary>
		/// t, [t], db..t or db.dbo.t: { database, table }.
		/// </summary>
		private string[] Name()
		{
			List<string> parts = new List<string> { Ident() };
			while(Accept("."))
			{
				parts.Add(Is(".") ? "" : Ident());
			}
			return new[] { parts.Count > 1 ? parts[0] : m_db, parts[parts.Count - 1] };
		}

		private string Literal()
		{
			Tok t = Next();
			if(t.Kind == 's' || t.Kind == 'n')
			{
				return t.Text;
			}
			if(t.Kind == 'p' && t.Text == "-")
			{
				return "-" + Next().Text;
			}
			if(t.Kind == 'w' && t.Text.ToLower() == "null")
			{
				return null;
			}
			throw new Exception("Incorrect syntax near '" + t.Text + "'.");
		}

		/// <summary>
		/// A default's text: a group in parentheses, a function call or one token.
		/// </summary>
		private string Expression()
		{
			int start = Peek.Start;
			Tok t = Next();
			if(t.Text == "(" || Accept("("))
			{
				SkipGroup();
			}
			return m_text.Substring(start, m_toks[m_pos - 1].End - start);
		}

		/// <summary>
		/// Moves past the ')' that closes the group whose '(' was just read.
		/// </summary>
		private void SkipGroup()
		{
			for(int depth = 1; depth > 0; )
			{
				Tok t = Next();
				depth += t.Kind != 'p' ? 0 : t.Text == "(" ? 1 : t.Text == ")" ? -1 : 0;
			}
		}

		private Database Db(string name)
		{
			lock(m_server.Databases)
			{
				Database db;
				// An unknown name becomes a new, empty database, so USE, a login's database and
				// qualified names never fail for a missing database as they do on SQL Server.
				if(!m_server.Databases.TryGetValue(name, out db))
				{
					db = new Database { Name = name };
					m_server.Databases.Add(name, db);
				}
				return db;
			}
		}

		private Table Find(string[] name)
		{
			Table table;
			if(!Db(name[0]).Tables.TryGetValue(name[1], out table))
			{
				throw new Exception("Invalid object name '" + name[1] + "'.");
			}
			return table;
		}

		private Exception Unsupported(Tok t)
		{
			return new Exception("The SQL Server stand-in does not carry out: " + m_text.Substring(t.Start).Split('\n')[0].Trim());
		}
		#endregion
	}
}

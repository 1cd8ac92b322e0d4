// Stand-in for the ADO COM library (ADODB), which cannot be loaded here: only the members that the
// library calls. Recordset.Open hands its query on to System.Data.SqlClient and holds the rows.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace ADODB
{
	public enum CursorTypeEnum
	{
		adOpenStatic = 3
	}

	public enum LockTypeEnum
	{
		adLockOptimistic = 3
	}

	public class Connection
	{
		public string ConnectionString { get; set; } = "";
	}

	public class Field
	{
		public object Value { get; internal set; }
	}

	public class Fields
	{
		private readonly Recordset m_rst;

		internal Fields(Recordset rst)
		{
			m_rst = rst;
		}

		public Field this[string name]
		{
			get
			{
				int i = Array.FindIndex(m_rst.m_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
				if(i < 0)
				{
					throw new IndexOutOfRangeException("Item cannot be found: " + name);
				}
				return new Field { Value = m_rst.m_rows[m_rst.m_pos][i] };
			}
		}
	}

	public class Recordset
	{
		internal string[] m_names = new string[0];
		internal List<object[]> m_rows = new List<object[]>();
		internal int m_pos;

		public Recordset()
		{
			Fields = new Fields(this);
		}

		public Fields Fields { get; }
		public int RecordCount { get { return m_rows.Count; } }
		public bool BOF { get { return m_rows.Count == 0; } }
		public bool EOF { get { return m_pos >= m_rows.Count; } }

		/// <summary>
		/// Runs source on the connection's server, dropping the OLE DB keys that SqlClient refuses.
		/// </summary>
		public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
		{
			// The stub ignores cursorType, lockType and options and always reads every row into
			// memory at once, whereas ADO acts on these arguments.
			DbConnectionStringBuilder ole = new DbConnectionStringBuilder { ConnectionString = ((Connection)activeConnection).ConnectionString };
			SqlConnectionStringBuilder sql = new SqlConnectionStringBuilder();
			foreach(string key in ole.Keys)
			{
				try
				{
					sql[key] = ole[key];
				}
				catch(ArgumentException)
				{
				}
			}
			using(SqlConnection cnn = new SqlConnection(sql.ConnectionString))
			using(SqlCommand cmd = new SqlCommand((string)source, cnn))
			{
				cnn.Open();
				using(SqlDataReader reader = cmd.ExecuteReader())
				{
					m_names = new string[reader.FieldCount];
					for(int i = 0; i < m_names.Length; i++)
					{
						m_names[i] = reader.GetName(i);
					}
					m_rows.Clear();
					while(reader.Read())
					{
						object[] row = new object[m_names.Length];
						reader.GetValues(row);
						m_rows.Add(row);
					}
				}
			}
			m_pos = 0;
		}

		public void MoveFirst()
		{
			m_pos = 0;
		}

		public void MoveNext()
		{
			// Moving past EOF here just keeps counting, while ADO raises an error.
			m_pos++;
		}

		public void Close()
		{
			m_rows.Clear();
		}
	}
}

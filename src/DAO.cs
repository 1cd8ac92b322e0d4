/*
 * Builds SQL Server table scripts and runs SQL through two connections kept side by side. Init
 * receives an ADODB connection, strips keywords that SqlConnection does not accept from the
 * connection string, and opens a SqlConnection with the rest. Execute and UseDataBase run on the
 * SqlConnection, while GetCreateTableSql reads the legacy system tables through the ADODB
 * connection. From those rows it builds a CREATE TABLE script, followed by ALTER TABLE ... ADD
 * DEFAULT statements for bound defaults. Both connection fields start null, so Init must run
 * first, and CloseCnnNoTrans releases only the SqlConnection.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using ADODB;

namespace SelsaRo.U8.Framework
{
	public class DAO
	{
		public DAO()
		{
		}

        /// <summary>
        /// Created by OpenCnn. It is null before Init and again after CloseCnnNoTrans. If Open
        /// fails, it holds an unopened connection.
        /// </summary>
        private SqlConnection m_cnn = null;
		/// <summary>
		/// Supplied by the caller in Init and used only by GetRst to open recordsets. Nothing in
		/// this class opens or closes it.
		/// </summary>
		private ADODB.Connection m_cnnTrans = null;

		public string Database
		{
			get
			{
				// Gives an empty string when no SqlConnection object exists, for example before
				// Init or after CloseCnnNoTrans.
				if (m_cnn != null)
					return m_cnn.Database;
				else 
					return "";
			}
		}

		/// <summary>
		/// The ADODB connection is stored even when opening the SqlConnection fails. The cleaned
		/// string is written back to the caller's variable through ref.
		/// </summary>
		public bool Init(ref ADODB.Connection cnn, ref string cnnStr, out string sErrMsg)
		{
			m_cnnTrans = cnn;
			ClearDBProperty(ref cnnStr);
			return OpenCnn(cnnStr, out sErrMsg);
		}

		public bool UseDataBase(string database, out string sErrMsg)
		{
			try
			{
				// If Init never created a connection, the exception this throws is caught and its
				// message returned in sErrMsg.
				m_cnn.ChangeDatabase(database);
			}
			catch (Exception e)
			{
				sErrMsg = e.Message;
				return false;
			}			
			sErrMsg = "";
			return true;
		}

		/// <summary>
		/// Drops provider-only segments so the string can be used by SqlConnection. Matching is a
		/// case-insensitive substring test per segment. Example: "Provider=SQLOLEDB;Data
		/// Source=s;Auto Translate=True" becomes ";Data Source=s;" after both replacements, then
		/// "Data Source=s;" once the leading semicolon is cut.
		/// </summary>
		private void ClearDBProperty(ref string cnnStr)
		{
			string[] spAry = cnnStr.Split(';');
			for(int i = 0; i < spAry.Length; i++)
			{
				if(spAry[i].ToLower().IndexOf("sqloledb") >= 0)
				{
					// Replace removes every occurrence of the segment's exact text, not only this
					// position.
					cnnStr = cnnStr.Replace(spAry[i], "");
				}
				else if(spAry[i].ToLower().IndexOf("use procedure for prepare") >= 0)
				{
					cnnStr = cnnStr.Replace(spAry[i], "");
				}
				else if(spAry[i].ToLower().IndexOf("auto translate") >= 0)
				{
					cnnStr = cnnStr.Replace(spAry[i], "");
				}
				else if(spAry[i].ToLower().IndexOf("use encryption for data") >= 0)
				{
					cnnStr = cnnStr.Replace(spAry[i], "");
				}
				else if(spAry[i].ToLower().IndexOf("tag with column collation when possible") >= 0)
				{
					cnnStr = cnnStr.Replace(spAry[i], "");
				}
			}
			
			// Only one leading semicolon is removed. Empty segments left in the middle stay as
			// ";;".
			if(cnnStr.StartsWith(";"))
				cnnStr = cnnStr.Substring(1);
		}

		private bool OpenCnn(string cnnStr, out string sErrMsg)
		{
			sErrMsg = "";
			try
			{
				// An empty string fails without creating a connection, so m_cnn keeps its previous
				// value.
				if (cnnStr.Length > 0)
				{
					m_cnn = new SqlConnection(cnnStr);
					m_cnn.Open();
				}
				else
				{
					sErrMsg = "cnnStr is null!";
					return false;
				}
			}
			catch (Exception e)
			{
				sErrMsg = e.Message;
				return false;
			}
			return true;
		}

		public void CloseCnnNoTrans()
		{
			try
			{
				//关闭数据连接
				if (m_cnn != null && m_cnn.State == ConnectionState.Open)
				{
					m_cnn.Close();
				}
			}
			finally
			{
				m_cnn = null;
			}
		}

		/// <summary>
		/// 执行Sql
		/// </summary>
		/// <param name="strSql">需要执行的Sql文本</param>
		/// <param name="sErrMsg">如果执行失败，后面会给出执行失败的原因</param>
		/// <returns>False表示Sql执行失败</returns>
		public bool Execute(string strSql, out string sErrMsg)
		{
			bool bSuccess = false;			
			// Blank or whitespace-only text is rejected before the connection is touched.
			if(strSql.Trim().Length == 0)
			{
				sErrMsg = "Sql script is null!"; 
				return bSuccess;
			}

			try
			{
				SqlCommand cmd = new SqlCommand();
				// A timeout of 0 lets long scripts run without a time limit.
				cmd.CommandTimeout = 0;
				cmd.Connection = m_cnn;
				cmd.CommandText = strSql;
				cmd.ExecuteNonQuery();
				bSuccess = true;
				sErrMsg = "";
			}
			catch(Exception e)
			{
				// The failing SQL text is appended so the caller can see which statement broke.
				sErrMsg = e.Message + " (ExeSql=" + strSql + ")"; 
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// 得到创建数据表的sql文本
		/// </summary>
		/// <param name="tableName">数据表名</param>
		/// <param name="strCreateTableSql">生成的CreateTable sql文本</param>
		/// <param name="sErrMsg">如果失败，给出失败的原因</param>
		/// <returns>False表示生成CreateTablesql失败</returns>
		public bool GetCreateTableSql(string tableName, out string strCreateTableSql, out string sErrMsg)
		{
			// Runs two catalog queries through GetRst, then walks the column rows. Each row gets
			// one definition line, and bound defaults are gathered into trailing ALTER TABLE
			// statements.
			strCreateTableSql = "";
            try
            {
                sErrMsg = "";

                #region 得到数据表的信息

                // The first query returns one row per column of the named user table, ordered by
                // colid so columns appear in their defined order. The table is matched on name
                // alone.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();

                sb.Append(" SELECT sysobjects.name AS TableName,");
                sb.Append("   sysusers.name AS TableOwner,");
                sb.Append("   c.name AS ColumnName,");
                sb.Append("   c.colid AS ColumnID,");
                sb.Append("   st.name AS TypeName,");
                // syscolumns.length counts bytes, and nchar/nvarchar use two bytes per character,
                // so the value is halved. For example, nvarchar(50) is stored as 100. (max) is
                // stored as -1 and kept.
                sb.Append("   CASE WHEN bt.name IN (N'nchar', N'nvarchar') AND c.length > 0 THEN c.length/2 ELSE c.length END AS Length,");
                sb.Append("   ColumnProperty(c.id, c.name, N'Precision') AS [Precision], ");
                sb.Append("   ColumnProperty(c.id, c.name, N'Scale') AS Scale, ");
                sb.Append("   CONVERT(bit, ColumnProperty(c.id, c.name, N'IsIdentity')) AS [Identity], ");
                sb.Append("   bt.name AS BaseTypeName, ");
                sb.Append("   CONVERT(bit, c.iscomputed) AS IsComputed, ");
                sb.Append("   CONVERT(bit, ColumnProperty(c.id, c.name, N'IsIdNotForRepl')) AS NotForReplication,");
                sb.Append("   CONVERT(bit,ColumnProperty(c.id, c.name, N'AllowsNull')) AS AllowNulls,");
                // IDENT_SEED and IDENT_INCR take the owner-qualified bracketed name. Non-identity
                // columns report 0.
                sb.Append("   CASE WHEN (ColumnProperty(c.id, c.name, N'IsIdentity') <> 0) THEN IDENT_SEED('[' + sysusers.name + '].[' + sysobjects.name + ']') ELSE 0 END AS IdentitySeed,");
                sb.Append("   CASE WHEN (ColumnProperty(c.id, c.name, N'IsIdentity') <> 0) THEN IDENT_INCR('[' + sysusers.name + '].[' + sysobjects.name + ']') ELSE 0 END AS IdentityIncrement,");
                // A default constraint fills DRIDefaultName and is written inline by
                // GetFieldCreateStatement. A bound default object fills DefaultName and becomes a
                // separate ALTER TABLE statement later.
                sb.Append("   CASE WHEN (OBJECTPROPERTY(c.cdefault, N'IsDefaultCnst') <> 0) THEN NULL ELSE d.name END AS DefaultName,");
                sb.Append("   c.cdefault AS DefaultTextID,");
                sb.Append("   USER_NAME(r.uid) + N'.' + r.name AS RuleName,");
                sb.Append("   CASE WHEN (OBJECTPROPERTY(c.cdefault, N'IsDefaultCnst')<>0) THEN OBJECT_NAME(c.cdefault) ELSE NULL END AS DRIDefaultName,");
                sb.Append("   c.cdefault AS defaultid,");
                sb.Append("   CONVERT(bit, COLUMNPROPERTY(c.id, c.name, N'IsFullTextIndexed')) AS FullTextIndexed,");
                sb.Append("   cc.text AS ComputedText,");
                sb.Append("   CONVERT(bit, ColumnProperty(sysobjects.id, c.name, N'IsRowGuidCol')) AS IsRowGuidCol,");
                sb.Append("   CONVERT(bit, ColumnProperty(sysobjects.id, c.name, N'IsFulltextIndexed')) AS FullTextIndexed");
                sb.Append(" FROM ");
                sb.Append("   dbo.syscolumns c  WITH (NOLOCK) INNER JOIN dbo.systypes st ON st.xusertype = c.xusertype ");
                sb.Append("   INNER JOIN dbo.systypes bt WITH (NOLOCK) ON bt.xusertype = c.xtype ");		
                sb.Append("   INNER JOIN dbo.sysobjects  WITH (NOLOCK) ON sysobjects.id=c.id ");
                sb.Append("   LEFT JOIN dbo.sysusers WITH (NOLOCK)  ON sysusers.uid=sysobjects.uid ");
                sb.Append("   LEFT JOIN dbo.sysobjects d  WITH (NOLOCK) ON d.id=c.cdefault");		
                sb.Append("   LEFT JOIN dbo.sysobjects r  WITH (NOLOCK) on r.id = c.domain");		
                sb.Append("   LEFT JOIN dbo.syscomments cc  WITH (NOLOCK) ON cc.id=sysobjects.id AND cc.number=c.colid");
                sb.Append(" WHERE ObjectProperty(c.id,'IsTable')=1 AND ObjectProperty(c.id,'IsSystemTable')=0");
                // Doubling quotes keeps a name such as a'b inside the string literal.
                sb.Append(" and sysobjects.name='" + EscapeSqlText(tableName) + "'");
                sb.Append(" ORDER BY sysobjects.name, sysusers.name, c.colid");		


                ADODB.Recordset Rst = new Recordset();
                if (!this.GetRst(ref Rst, sb.ToString(), out sErrMsg))
                {
                    return false;
                }
                #endregion

                #region 得到数据表的默认值信息

                // The second query lists each column default's text and whether it is a
                // constraint. GetFieldCreateStatement and GetDefaultCreateStatement both search
                // it.
                sb.Remove(0, sb.Length);
                sb.Append(" SELECT so1.name AS tablename, C.Name As columnName, O.name,M.text, ");
                sb.Append("   CONVERT(bit,OBJECTPROPERTY(c.cdefault, N'IsDefaultCnst')) AS IsDefaultCnst ");
                sb.Append(" FROM syscomments M WITH (NOLOCK),syscolumns C WITH (NOLOCK),sysobjects O WITH (NOLOCK), sysobjects so1 WITH (NOLOCK) ");
                sb.Append(" WHERE O.type='D' AND M.id=C.cdefault AND M.id=O.id AND so1.id=c.id and so1.name='" + EscapeSqlText(tableName) + "'");        

                ADODB.Recordset RstDefault = new Recordset();
                if (!this.GetRst(ref RstDefault, sb.ToString(), out sErrMsg))
                {
                    return false;
                }
                #endregion

                #region 得到数据表的创建语句脚本

                System.Text.StringBuilder strDefaultStatement = new System.Text.StringBuilder();

                //生成创建脚本开始
                sb.Remove(0, sb.Length);
                // Only the bracketed table name is written, with no owner.
                sb.Append("CREATE TABLE [");
                sb.Append(tableName);
                sb.Append("]");
                sb.Append("\n");
                sb.Append("(\n");

                // RecordCount is known here because GetRst opens a static cursor.
                for (int i = 0; i < Rst.RecordCount; i++)
                {
                    // This reads the current row of Rst and moves the RstDefault cursor, so it
                    // must run before Rst.MoveNext.
                    sb.Append("    " + GetFieldCreateStatement(Rst, RstDefault));
                    sb.Append(",\n");
                    // A NULL DefaultName arrives as DBNull, whose string form is empty, so columns
                    // without a bound default are skipped.
                    if (Rst.Fields["DefaultName"].Value.ToString().Length > 0)
                    {
                        strDefaultStatement.Append(GetDefaultCreateStatement(RstDefault, Rst.Fields["DefaultName"].Value.ToString(), tableName, Rst.Fields["ColumnName"].Value.ToString()));
                        strDefaultStatement.Append("\n");
                    }
                    Rst.MoveNext();
                }
                sb.Append("\n)\n");
                // Bound-default statements follow the closing parenthesis, one per line.
                sb.Append(strDefaultStatement.ToString());
                strCreateTableSql = sb.ToString();

                Rst.Close();
                RstDefault.Close();
                #endregion

                return true;
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message;
                return false;
            }
		}

		/// <summary>
		/// 根据传进来的ADODB.Recordset中某一行的值，得到ColumnxxxSQL文本
		/// </summary>
		/// <param name="Rst">某一行的数据</param>
		/// <param name="RstDefault">数据表的默认值信息</param>
		/// <returns>某一行的列定义Sql文本</returns>
		private string GetFieldCreateStatement(ADODB.Recordset Rst, ADODB.Recordset RstDefault)
		{
			System.Text.StringBuilder strSql = new System.Text.StringBuilder();	
			// Builds "[name] type", then optional IDENTITY, ROWGUIDCOL, inline DEFAULT constraint
			// and nullability. Example: an int identity with seed 1 and increment 1 that disallows
			// nulls gives "[ID] [int] IDENTITY(1,1) NOT NULL".
			strSql.Append("[");
			strSql.Append(Rst.Fields["ColumnName"].Value.ToString());
			strSql.Append("] ");
			strSql.Append(GetDataType(Rst));

			// Bit columns come back as booleans whose string form is "True" or "False", which
			// Convert.ToBoolean parses.
			if(System.Convert.ToBoolean(Rst.Fields["Identity"].Value.ToString()))
			{
				strSql.Append(" IDENTITY(");
				strSql.Append(Rst.Fields["IdentitySeed"].Value.ToString());
				strSql.Append(",");
				strSql.Append(Rst.Fields["IdentityIncrement"].Value.ToString());
				strSql.Append(")");
			}

			if(System.Convert.ToBoolean(Rst.Fields["IsRowGuidCol"].Value.ToString()))
			{
				strSql.Append(" ROWGUIDCOL");
			}

			if (Rst.Fields["DRIDefaultName"].Value.ToString().Length > 0)
			{
				// BOF and EOF are both true only for an empty recordset. MoveFirst is needed
				// because earlier searches leave the cursor elsewhere.
				if (RstDefault.BOF != true || RstDefault.EOF != true)
				{
					RstDefault.MoveFirst();												
					for (int i=0; i<RstDefault.RecordCount; i++) 
					{
						// A linear scan by constraint name that stops at the first match. If
						// nothing matches, no DEFAULT clause is added.
						if (RstDefault.Fields["name"].Value.ToString() == Rst.Fields["DRIDefaultName"].Value.ToString())
						{
							strSql.Append(" CONSTRAINT ");
							strSql.Append(Rst.Fields["DRIDefaultName"].Value.ToString());						
							strSql.Append(" DEFAULT ");
							strSql.Append(RstDefault.Fields["text"].Value.ToString());
							break;
						}
						RstDefault.MoveNext(); 
					}
				}
			}
			if(System.Convert.ToBoolean(Rst.Fields["AllowNulls"].Value.ToString()))
			{
				strSql.Append(" NULL");
			}
			else
			{
				strSql.Append(" NOT NULL");
			}
			return strSql.ToString();
		}

		/// <summary>
		/// 根据传进来的ADODB.Recordset中某一行的值，得到DefaultxxxSQL文本
		/// </summary>
		/// <param name="RstDefault">数据表的默认值信息</param>
		/// <param name="defaultVal">默认值名称</param>
		/// <param name="tableName">数据表名</param>
		/// <param name="columnName">列名</param>
		/// <returns>某一列的默认值定义Sql文本</returns>
		private string GetDefaultCreateStatement(ADODB.Recordset RstDefault, string defaultVal, string tableName, string columnName)
		{
			StringBuilder strSql = new StringBuilder();
			bool IsDefaultCnst = false;
			// Finds the first default row for this column. For a bound default, defaultVal is
			// replaced with the stored text. For a constraint it keeps the value passed in.
			if (RstDefault.BOF != true || RstDefault.EOF != true)
			{
				RstDefault.MoveFirst();
				for (int i=0; i<RstDefault.RecordCount; i++)
				{
					if (RstDefault.Fields["columnName"].Value.ToString() == columnName)
					{
						if (System.Convert.ToBoolean(RstDefault.Fields["IsDefaultCnst"].Value))
						{
							IsDefaultCnst = true;
						}
						else
						{
							defaultVal = RstDefault.Fields["text"].Value.ToString();
						}
						break;
					}
					RstDefault.MoveNext();
				}
			}

			if(!IsDefaultCnst)
			{
				// Bound default text is a full CREATE DEFAULT statement, so only the expression
				// after the first "as" between blanks or line breaks is kept. For example,
				// "create default d1 as 0" gives "0".
				Match match = Regex.Match(defaultVal, @"\sas\s", RegexOptions.IgnoreCase);
				if (match.Success)
				{
					// With no match, for example when no row was found, defaultVal is used whole.
					defaultVal = defaultVal.Substring(match.Index + match.Length);
				}
			}

			// Example result: "ALTER TABLE [T] ADD DEFAULT 0 FOR [C]".
			strSql.Append("ALTER TABLE [");
			strSql.Append(tableName);
			strSql.Append("] ADD DEFAULT ");
			strSql.Append(defaultVal);
			strSql.Append(" FOR [");
			strSql.Append(columnName);
			strSql.Append("]");

			return strSql.ToString();
		}

		/// <summary>
		/// 创建数据类型语句
		/// </summary>
		private string GetDataType(ADODB.Recordset Rst)
		{
			string str;
			// The switch uses the user type name. decimal and numeric get precision and scale, the
			// character and binary types get a length, and all others get the name alone.
			switch (Rst.Fields["TypeName"].Value.ToString())
			{
				case "decimal":
				case "numeric":					
					str = NumericFieldDDL(Rst);
					break;
				case "varchar":
				case "char":
				case "nvarchar":
				case "nchar":
				case "binary":
				case "varbinary":					
					str = StringFieldDDL(Rst);
					break;
				default:
					str = FixedLengthFieldDDL(Rst);
					break;
			}
			return str;
		}

		private string FixedLengthFieldDDL(ADODB.Recordset Rst)
		{
			string str = Rst.Fields["TypeName"].Value.ToString();
			// text is written as ntext. A system type, whose user name equals its base name, is
			// bracketed, for example "[int]". An alias type keeps its bare name.
			if (str == "text")
			{
				str = "ntext";
			}
			else if (str == Rst.Fields["BaseTypeName"].Value.ToString())
			{
				str = "[" + str + "]";
			}
			return str;
		}

		private string StringFieldDDL(ADODB.Recordset Rst)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			string str = Rst.Fields["TypeName"].Value.ToString();
			// A space comes before the parenthesis, as in "nvarchar (50)". The length arrives
			// already converted to characters by the first query.
			sb.Append(str);
			sb.Append(" (");
			// A length of 0 is replaced with 50 so the DDL is still valid. -1 is (max).
			int length = Convert.ToInt32(Rst.Fields["Length"].Value.ToString());
			if(length == 0)
			{
				sb.Append("50");
			}
			else if(length == -1)
			{
				sb.Append("max");
			}
			else
			{
				sb.Append(Rst.Fields["Length"].Value.ToString());
			}
			sb.Append(")");
			return sb.ToString();
		}

		private string NumericFieldDDL(ADODB.Recordset Rst)
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			// Example: a decimal column with precision 18 and scale 2 gives "decimal(18,2)".
			sb.Append(Rst.Fields["TypeName"].Value.ToString());
			sb.Append("(");
			sb.Append(System.Convert.ToString(ReplaceNull(Rst.Fields["Precision"].Value, 0)));
			sb.Append(",");
			sb.Append(System.Convert.ToString(ReplaceNull(Rst.Fields["Scale"].Value, 0)));
			sb.Append(")");			
			return sb.ToString();
		}

		private string GetGUID()
		{
			// Returns a new random GUID in the hyphenated 36-character form.
			return Guid.NewGuid().ToString();
		}

		private object ReplaceNull(object val, object defaultVal)
		{
			// Only a null reference gets the default. Any other value, DBNull included, is
			// returned as its string form.
			if(val == null) return defaultVal;
			return val.ToString();
		}

		private static string EscapeSqlText(string val)
		{
			// Null becomes an empty string. Each single quote is doubled, so "a'b" becomes "a''b".
			if (val == null) return "";
			return val.Replace("'", "''");
		}

		/// <summary>
		/// 用事务连接打开Recordset，如果不成功返回false
		/// </summary>
		private bool GetRst(ref ADODB.Recordset Rst, string strSql, out string sErrMsg)
		{
			bool bSuccess = false;			
			// Uses the ADODB connection from Init, not the SqlConnection. A static cursor is
			// requested so RecordCount and MoveFirst work for the callers' scans.
			if(strSql.Trim().Length == 0)
			{
				sErrMsg = "Sql script is null!"; 
				return bSuccess;
			}
			try
			{
				Rst.Open(strSql, m_cnnTrans, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockOptimistic, 0);
				bSuccess = true;
				sErrMsg = "";
			}
			catch(Exception e)
			{
				sErrMsg = e.Message; 
				bSuccess = false;
			}
			return bSuccess;
		}
	}
}

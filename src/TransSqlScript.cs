/*
 * Turns a SQL script that starts with an XML Strategy element into the SQL to run, chosen by its
 * RunType: bcp, skip, onlyrun or anything else. PreTransFile is a separate pass over a whole
 * script file that gives each bcp Strategy line its own data file name. With a live connection,
 * GenerateBCP runs the script's SQL against a copy of the table in tempdb, exports that copy with
 * bcp through xp_cmdshell, and returns a BULK INSERT that loads the file into the real table.
 * RetrieveBCP builds only that BULK INSERT from an existing file. Both parse the element with
 * GetDOM and skip or keep scripts through VersionMatch. They also share m_FileDir, the credentials
 * and m_db, so each call overwrites what the previous one left there.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace SelsaRo.U8.Framework
{
	/// <summary>
	/// 该类，专门用于BCP导入/导出的处理。
	/// 1、根据脚本中的Strategy元素，决定脚本是执行、跳过，还是通过数据文件导入数据。
	/// 2、导出数据文件使用Unicode字符格式(-w)，字段分隔符为 |@|@|@|，行分隔符为 |$|$|$|。
	/// 3、在操作结果表时借助tempdb中的临时表，所以同时替换SQL语句中的表名。
	/// </summary>
	[ClassInterface(ClassInterfaceType.None),
	Guid("0400E664-EC3C-4daa-9BA4-F2F79FD43C07")]
	public class TransSqlScript : ITransSqlScript
	{
		/// <summary>
		/// 双引号
		/// </summary>
		private const string DOUBLEQUOT = "\"";
		/// <summary>
		/// 列分隔符
		/// </summary>
		private const string FIELDTERMINATOR = "|@|@|@|";
		/// <summary>
		/// 每行的分隔符
		/// </summary>
		private const string ROWTERMINATOR = "|$|$|$|";
		/// <summary>
		/// 数据库名称
		/// </summary>
		private string m_DatabaseName;
		/// <summary>
		/// 用户名
		/// </summary>
		private string m_UserId;
		/// <summary>
		/// 密码
		/// </summary>
		private string m_Password;
		/// <summary>
		/// 数据库连接
		/// </summary>
		private DAO m_db = null;
		/// <summary>
		/// BCP数据文件所在目录
		/// </summary>
		private string m_FileDir = "";

		/// <summary>
		/// 启用脚本执行判定
		/// </summary>
		private string version = "";
	
		/// <summary>
		/// Runs once, before any instance exists, so every GetEncoding("GB2312") call in
		/// PreTransFile finds the encoding instead of throwing.
		/// </summary>
		static TransSqlScript()
		{
			//GB2312 needs the code-page encodings on .NET
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}

		public TransSqlScript()
		{
			
		}

		public string Version
		{
			get{return version;}
			// Stored trimmed and lower-cased because VersionMatch compares it exactly with each
			// trimmed, lower-cased Ver entry; setting null throws here.
			set{version = value.Trim().ToLower();}
		}

		#region 主处理入口
		/// <summary>
		/// 预处理数据文件数据文件包含内容格式： (示例）
		/// &lt;Strategy Ver='5.3a' RunType="BCP" Table='GL_account' FileName='' &gt; dsf &lt;/Strategy&gt;  -- 换成随机文件名
		/// &lt;Strategy Ver='5.3b' RunType="Skip"&gt;&lt;/Strategy&gt;
		/// &lt;Strategy Ver='5.3c,5.3d' RunType="OnlyRun"&gt;&lt;/Strategy&gt;
		/// 使用说明： 因为可能会出现两个相同表数据同时含在一个数据文件内，所以改为更新语句中随机制定单个数据文件
		/// </summary>
        public bool PreTransFile(string FileName, out string sErrMsg)
		{
			sErrMsg = "";
			string temp = "";
			StreamWriter writer = null;
			StreamReader reader = null;

			try
			{
				// A missing file fails before any temp file is created.
				if(!File.Exists(FileName))
				{
					sErrMsg = "file(" + FileName + ") is not exist!";
					return false;
				}

				//temp is a bcpTemp file name
				temp = "bcpTemp" + GetGUID() + ".sql";
				//if there is temp, delete it.
				if(File.Exists(temp))
				{
					File.Delete(temp);
				}
					
				// The temp name is relative, so the file is created in the current working
				// directory. Reader and writer use the same encoding, so lines are copied back in
				// the form they were read.
				writer = new StreamWriter(temp, true, System.Text.Encoding.GetEncoding("GB2312"));
				reader = new StreamReader(FileName, System.Text.Encoding.GetEncoding("GB2312"));

				int iTableName;
				int iFileName;

				string tableName;
				string fileNameFlag = " FileName='' ";
				string tblNameFlag = " Table='";
				string restOfLine;

				string line = "";
				while((line = reader.ReadLine()) != null)
				{
					// Only lines whose trimmed text starts with "<Strategy " (with the space) are
					// examined; every other line is copied unchanged.
					if(line.Trim().StartsWith("<Strategy "))
					{

						iFileName = line.IndexOf(fileNameFlag);
						iTableName = line.IndexOf(tblNameFlag);
						// Both markers must match exactly, including the spaces and the empty
						// value in " FileName='' ". A line that already has a file name is copied
						// unchanged, so running the pass twice keeps the names from the first run.
						if(iFileName == -1 || iTableName == -1)
						{
							writer.WriteLine(line);
							continue;
						}

						iTableName = iTableName + tblNameFlag.Length;
						// The table name runs up to the next single quote; " Table='GL_account'
						// FileName='' " gives GL_account. With no closing quote, the length is
						// negative, Substring throws and the method returns false.
						tableName = line.Substring(iTableName, line.IndexOf("'", iTableName) - iTableName);
						restOfLine = line.Substring(
							iFileName + fileNameFlag.Length);
						// The empty FileName becomes table name + new GUID + ".dat", e.g.
						// FileName='GL_account<guid>.dat'. Everything after the marker is kept, so
						// two Strategy lines for one table still get different files.
						line = line.Substring(0, iFileName) + 
							" FileName='" + tableName + GetGUID() + ".dat' " + restOfLine;
						writer.WriteLine(line);
					}
					else
					{
						writer.WriteLine(line);
					}
				}
				// Both streams must be closed before the delete and copy, because open handles
				// would block them.
				reader.Close();
				writer.Close();

				// Delete then copy rather than overwrite; between these two steps the rewritten
				// script exists only in the temp file.
				File.Delete(FileName);
				File.Copy(temp, FileName);

				//Delete Temp File.
				if(File.Exists(temp))
				{
					File.Delete(temp);
				}
				return true;
			}
			catch(System.Exception ex)
			{				
				// Errors from I/O or from a malformed Strategy line become false with the message.
				// The source file is unchanged unless the failure comes after its deletion.
				sErrMsg = ex.Message;
				return false;
			}
			finally
			{
				//nothing stays open; the temp file goes unless it is the script's last copy
				reader?.Close();
				writer?.Close();
				if(File.Exists(temp) && File.Exists(FileName))
				{
					File.Delete(temp);
				}
			}
		}

		/// <summary>
		///生成使用bcp out/in
		///命令数据文件 
		/// </summary>
		/// <param name="PreSQL">待处理的脚本</param>
		public bool GenerateBCP(ADODB.Connection cnn, string Dir, ref string PreSQL, out string ExeSQL, out string sErrMsg)
		{
			sErrMsg = "";
			ExeSQL = "";

			string strCnn = cnn.ConnectionString;
			string inpSQL = PreSQL;
			System.Xml.XmlDocument doc;
			bool bHaveStrategy;
			// GetDOM cuts inpSQL down to the text after </Strategy>. PreSQL still holds the full
			// script, which the skip, onlyrun and ReplaceStrategyOnly paths work on.
			if(!this.GetDOM(ref inpSQL, out doc, out bHaveStrategy, out sErrMsg))
			{
				return false;
			}
			// With no Strategy element, the script is returned as is, with no directory check and
			// no database work.
			if(!bHaveStrategy)
			{
				ExeSQL = inpSQL;
				return true;
			}

			string connText="";
			string tableName="";
			string tempTableName ="";
			m_db = new DAO();
			// An empty Dir means the current directory. A missing directory returns before the
			// try, so the finally that closes m_db does not run for it.
			if(Dir.Length == 0)
			{
				m_FileDir = Directory.GetCurrentDirectory();
			}
			else
			{
				if(!Directory.Exists(Dir))
				{
					sErrMsg = "directory is not exist.";
					return false;
				}
				m_FileDir = Dir;
			}

			try
			{
				XmlNode e = doc.SelectSingleNode("Strategy");
				if(e == null)
				{
					throw new Exception("have not element of Strategy");
				}

				// RunType is compared in lower case, so its value's case does not matter. A
				// missing RunType attribute throws, and the catch turns that into false.
				string runType = e.Attributes.GetNamedItem("RunType").Value.ToLower();
				string fileName;
				bool keepIdentity;
				if(runType == "bcp")
				{
					// ReplaceStrategyOnly="true" skips the temp-table work entirely and only
					// builds the import statement from the existing file.
					if(doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("ReplaceStrategyOnly") != null && doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("ReplaceStrategyOnly").Value.Trim().ToLower()=="true")
					{
						return RetrieveBCP(Dir, ref PreSQL, out ExeSQL, out sErrMsg);
					}

					connText = strCnn;
					// A trailing ';' lets GetDBProperty find the end of the last key: "…;Initial
					// Catalog=UFDATA" would otherwise yield an empty catalog.
					if(!connText.EndsWith(";"))
					{
						connText+=";";
					}

					if(!GetDBProperty(connText, "user id=",out m_UserId, out sErrMsg))
					{
						return false;
					}

					if(!GetDBProperty(connText, "password=",out m_Password, out sErrMsg))
					{
						return false;
					}

					if(!GetDBProperty(connText, "Initial Catalog=", out m_DatabaseName, out sErrMsg))
					{
						return false;
					}

					if(!m_db.Init(ref cnn, ref connText, out sErrMsg))
					{
						return false;
					}

					tableName = doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("Table").Value;
					tempTableName = "tempdb.." + tableName;

					fileName = doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("FileName").Value;
					// KeepIdentity defaults to true; only the value "false", in any case, turns it
					// off. connText is reused here as scratch text.
					keepIdentity = true;
					if(doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("KeepIdentity") != null)
					{
						connText = doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("KeepIdentity").Value;
						if(connText.ToLower() == "false")
						{
							keepIdentity = false;
						}
					}
					if(fileName.Length == 0)
					{
						throw new Exception("the attribute of FileName is null.");
					}

					ExeSQL = inpSQL;
					// Only occurrences preceded by a space are redirected: " GL_account" becomes "
					// tempdb..GL_account", so the script's SQL writes into the temp copy. The name
					// after a dot, tab or line break is left alone.
					ReplaceTableName(ref ExeSQL, " " + tableName, " " + tempTableName);

					//Step 1.清掉临时数据表
					if(!ClearTempTable(tableName, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					//Step 2.生成新的临时数据表
					connText = "select top 0 * from " + tableName;
					if(!m_db.GetCreateTableSql(tableName, out connText,  out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					string currentDatabaseName = m_db.Database;
					if(!m_db.UseDataBase("tempdb", out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}
					// The CREATE statement runs only after the switch to tempdb, so it makes the
					// copy there.
					if(!m_db.Execute(connText, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					//Step 3.将数据写入到临时数据表中
					if(!m_db.Execute(ExeSQL, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					//Step 4.将临时数据表数据导出项数据文件
					if(!GetExportTableBCP(tableName, fileName, out ExeSQL, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					if(!m_db.Execute(ExeSQL, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					//Step 5.将数据文件回写到目标数据表中
					if(!GetImportTableBCP(tableName, fileName, keepIdentity, out ExeSQL, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					if(doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("Condition") != null)
					{
						connText = doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("Condition").Value;
						if(connText.Trim() != "")
						{
							// Condition goes on its own line in front, e.g. "if not exists(...)"
							// followed by "BULK INSERT …", so it can guard the load.
							ExeSQL = connText + "\n" + ExeSQL;
						}
					}
				}
				else if(runType == "skip")
				{
					bool exclude = false;
					//如果凭证检查，要把所有版本的skip去掉				
					if(doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("ScriptType") != null && doc.SelectSingleNode("Strategy").Attributes.GetNamedItem("ScriptType").Value.Trim().ToLower()=="voucher")
						exclude = true;

					if(VersionMatch(doc.SelectSingleNode("Strategy"),runType) && !exclude) // 匹配
					{	
						ExeSQL = "";
					}
					else
					{
						string keyWord = "</Strategy>";
						int iStart = PreSQL.IndexOf("<Strategy");
						int iEnd = PreSQL.IndexOf(keyWord, 0);
						// The text from the first "<Strategy" through the first "</Strategy>" is
						// cut out of the full PreSQL; the script around it is kept.
						ExeSQL = PreSQL.Remove(iStart, iEnd - iStart + keyWord.Length);
					}
				}
				else if(runType == "onlyrun")
				{
					// onlyrun is the inverse of skip: a version match keeps the script without its
					// tag, and anything else yields an empty script.
					if(	VersionMatch(doc.SelectSingleNode("Strategy"),runType) ) // 匹配
					{
						string keyWord = "</Strategy>";
						int iStart = PreSQL.IndexOf("<Strategy");
						int iEnd = PreSQL.IndexOf(keyWord, 0);
						ExeSQL = PreSQL.Remove(iStart, iEnd - iStart + keyWord.Length);
					}
					else
					{
						ExeSQL = "";
					}
				}
				else
				{
					//其它类型的脚本原样返回
					ExeSQL = inpSQL;
				}
			}
			catch(System.Exception ex)
			{
				sErrMsg = ex.Message;
				return false;
			}
			finally
			{
				// Runs on every path, including errors: the temp copy is dropped and the
				// connection closed. connText only receives the drop's error message.
				this.ClearTempTable(tableName,out connText);
				m_db.CloseCnnNoTrans();
			}

			return true;
		}
		#endregion

		#region 全局函数
		private bool VersionMatch(XmlNode nd, string runType)
		{
			// Returns true only if Ver is non-empty, Version is non-empty and Version equals one
			// comma-separated entry after trimming. Ver='5.3c, 5.3d' matches Version "5.3d"; a
			// missing Ver never matches.
			XmlNode verAttr = nd.Attributes.GetNamedItem("Ver");
			string ver = "";
			if(verAttr != null)
			{
				ver = verAttr.Value.ToLower().Trim();
			}

			if(ver == "")
			{
				switch(runType)
				{
					case "skip":
						return false;
					case "onlyrun":
						return false;
				}
				return false;
			}
			else
			{
				if(version == "")
				{
					return false;
				}
				string[] vers = ver.Split(",".ToCharArray());
				for(int i=0; i<vers.Length; i++)
				{
					if(version == vers[i].Trim())
					{
						return true;
					}
				}
			}
			return false;
		}

		private bool ClearTempTable(string tableName, out string sErrMsg)
		{
			sErrMsg = "";
			bool blnResult = false;
			try
			{
				// A user table (xtype 'U') of that name in tempdb is dropped only if it exists, so
				// a missing table is not an error. The name is escaped for the string literal.
				string dropTable = "if exists (select top 1 * from tempdb..sysobjects where name ='"+ tableName.Replace("'", "''") + "' and xtype='U') ";
				dropTable += "drop table tempdb.." + tableName;
				
				blnResult = m_db.Execute(dropTable, out sErrMsg);
			
			}
			catch(System.Exception ex)
			{
				sErrMsg = ex.Message;
			}

			return blnResult;
		}

		/// <summary>
		///根据脚本中的Strategy，生成从Dir目录下数据文件导入数据的语句。
		/// </summary>
		/// <param name="PreSQL">待处理的脚本</param>
		public bool RetrieveBCP(string Dir, ref string PreSQL, out string ExeSQL, out string sErrMsg)
		{
			sErrMsg = "";
			ExeSQL = "";

			string inpSQL = PreSQL;
			string attrValue = "";

			try
			{
				System.Xml.XmlDocument doc;
				bool bHaveStrategy;
				// A parse failure is thrown so the catch below can fall back to the script body.
				if(!this.GetDOM(ref inpSQL, out doc, out bHaveStrategy, out sErrMsg))
				{
					throw new Exception(sErrMsg);
				}
				if(!bHaveStrategy)
				{
					ExeSQL = inpSQL;
					return true;
				}

				// Dir is used as given, with no check and no default. An empty Dir gives paths
				// like "\GL_account<guid>.dat".
				m_FileDir = Dir;

				#region Strategy
				XmlNode e = doc.SelectSingleNode("Strategy");
				if( e == null)
				{
					throw new Exception("have not element of Strategy");
				}

				string runType = e.Attributes.GetNamedItem("RunType").Value.ToLower();
				string fileName;
				string tableName;
				bool keepIdentity;
				if(runType == "bcp")
				{
					// FileName and Table are both required; a missing attribute throws and ends in
					// the catch.
					fileName = e.Attributes.GetNamedItem("FileName").Value;
					if(fileName.Length == 0)
					{
						throw new Exception("the attribute of FileName is null.");
                	}

					tableName = e.Attributes.GetNamedItem("Table").Value;
					if(tableName.Length == 0)
					{
						throw new Exception("the attribute of Table is null.");
					}
					keepIdentity = true;
					if(e.Attributes.GetNamedItem("KeepIdentity") != null)
					{
						attrValue = e.Attributes.GetNamedItem("KeepIdentity").Value;
						if(attrValue.ToLower() == "false")
						{
							keepIdentity = false;
						}
					}

					ExeSQL = inpSQL;
					if(!GetImportTableBCP(tableName, fileName, keepIdentity, out ExeSQL, out sErrMsg))
					{
						throw new Exception(sErrMsg);
					}

					// With ReplaceStrategyOnly, every copy of the Strategy text in the full script
					// is replaced by the BULK INSERT, and the SQL around it is kept. Without it,
					// ExeSQL is the BULK INSERT alone and the script body is dropped.
					if(e.Attributes.GetNamedItem("ReplaceStrategyOnly") != null && e.Attributes.GetNamedItem("ReplaceStrategyOnly").Value.Trim().ToLower()=="true")
					{
						string keyWord = "</Strategy>";
						int iStart = PreSQL.IndexOf("<Strategy");
						int iEnd = PreSQL.IndexOf(keyWord, 0);

						//特别注意： 要用全局替换
						ExeSQL = PreSQL.Replace(PreSQL.Substring(iStart, iEnd - iStart + keyWord.Length), ExeSQL);							
					}


					if(e.Attributes.GetNamedItem("Condition") != null)
					{
						attrValue = e.Attributes.GetNamedItem("Condition").Value;
						if(attrValue.Trim() != "")
						{
							ExeSQL = attrValue + "\n" + ExeSQL;
						}
					}
				}
				else if(runType == "skip")
				{
					bool exclude = false;
					//如果凭证检查，要把所有版本的skip去掉
					if(e.Attributes.GetNamedItem("ScriptType") != null && e.Attributes.GetNamedItem("ScriptType").Value.Trim().ToLower()=="voucher")
						exclude = true;

					// Same version rules as GenerateBCP: a matching skip empties the script,
					// unless the script is a voucher script.
					if(VersionMatch(e,runType) && !exclude) // 匹配
					{	
						ExeSQL = "";
					}
					else
					{
						string keyWord = "</Strategy>";
						int iStart = PreSQL.IndexOf("<Strategy");
						int iEnd = PreSQL.IndexOf(keyWord, 0);
						ExeSQL = PreSQL.Remove(iStart, iEnd - iStart + keyWord.Length);						
					}
				}
				else if(runType == "onlyrun")
				{
					if(	VersionMatch(e,runType) ) // 匹配
					{
						string keyWord = "</Strategy>";
						int iStart = PreSQL.IndexOf("<Strategy");
						int iEnd = PreSQL.IndexOf(keyWord, 0);
						ExeSQL = PreSQL.Remove(iStart, iEnd - iStart + keyWord.Length);
					}
					else
					{
						ExeSQL = "";
					}
				}
				else
				{
					//其它类型的脚本原样返回
					ExeSQL = inpSQL;
				}
				#endregion

				return true;
			}
			catch(System.Exception ex)
			{					
				// The fallback is inpSQL, which GetDOM may already have cut to the text after
				// </Strategy>.
				ExeSQL = inpSQL;
				sErrMsg = ex.Message;
				return false;
			}
		}

		#endregion

		#region 基础函数
		/// <summary>
		/// 从脚本中取出Strategy元素，并将脚本截为Strategy之后的部分
		/// </summary>
		private bool GetDOM(ref string PreSQL, out System.Xml.XmlDocument doc, out bool bHaveStrategy, out string sErrMsg)
		{
			doc = null;
			sErrMsg = "";
			bHaveStrategy = false;
			try
			{
				string strategy = "";
				string keyWord = "</Strategy>";
				// The first closing tag is found before the first opening tag. Without both, the
				// method returns true with bHaveStrategy false and PreSQL untouched.
				int iEnd = PreSQL.IndexOf(keyWord, 0);
				if(iEnd == -1)
				{
					bHaveStrategy = false;
					return true;
				}
				iEnd += keyWord.Length;
				int iStart = PreSQL.IndexOf("<Strategy");
				if(iStart == -1)
				{
					bHaveStrategy = false;
					return true;
				}
				// For "--x\n<Strategy RunType='Skip'></Strategy>\ninsert …", strategy is the
				// element and PreSQL becomes "\ninsert …". Text before the tag is dropped. If
				// "</Strategy>" comes first, the length is negative and the method returns false.
				strategy = PreSQL.Substring(iStart, iEnd - iStart);
				PreSQL = PreSQL.Substring(iEnd);
				doc = new System.Xml.XmlDocument();
				// The element must be well-formed XML; an unescaped & or < in an attribute fails
				// here.
				doc.LoadXml(strategy);
				bHaveStrategy = true;
				return true;
			}
			catch(System.Exception ex)
			{
				sErrMsg = ex.Message;
				return false;
			}
		}

		private string GetGUID()
		{
			return System.Guid.NewGuid().ToString();
		}

		private bool GetDBProperty(string cnnStr, string propertyName, out string PropertyVal, out string sErrMsg)
		{
			sErrMsg = "";
			try
			{
				propertyName = propertyName.ToLower();
				int iStart = 0;
				int iEnd = 0;
				// The key is matched case-insensitively, including its '=', so "User ID = sa" with
				// spaces is not found. For "Data Source=s;User ID=sa;", the key "user id=" gives
				// "sa"; an absent key gives "" and true.
				iStart = cnnStr.ToLower().IndexOf(propertyName, 0);
				if(iStart == -1)
				{
					PropertyVal = "";
					return true;
				}
				iEnd = cnnStr.IndexOf(";", iStart);
				// With no ';' after the key, IndexOf returns -1 and the value is empty.
				if(iStart >= 0 && iEnd > 0 && iEnd > iStart)
				{
					PropertyVal = cnnStr.Substring(iStart + propertyName.Length, iEnd - iStart - propertyName.Length);
				}
				else
				{
					PropertyVal = "";
				}
			}
			catch(System.Exception ex)
			{
				PropertyVal = "";
				sErrMsg = ex.Message;
				return false;
			}
			sErrMsg = "";
			return true;
		}

		/// <summary>
		/// 生成将tempdb中的表导出到数据文件的命令
		/// </summary>
		private bool GetExportTableBCP(string TableName, string FileName, out string bcpStr, out string sErrMsg)
		{
			bcpStr = "";
			try
			{
				StringBuilder sb = new StringBuilder();
				// The bcp line sits inside a T-SQL string, so each argument is double-quoted for
				// the shell and then has its single quotes doubled for SQL. Table O'B becomes
				// "tempdb.dbo.O''B".
				sb.Append("master..xp_cmdshell 'bcp ");
				sb.Append(QuoteCmdArg("tempdb.dbo." + TableName).Replace("'", "''"));
				sb.Append(" out ");
				sb.Append(QuoteCmdArg(CombinePath(m_FileDir, FileName)).Replace("'", "''"));
				sb.Append(" -t " + DOUBLEQUOT + FIELDTERMINATOR + DOUBLEQUOT);
				// -w (Unicode) and these two terminators must stay in step with
				// GetImportTableBCP's widechar type and its terminators, or the load will not
				// parse the file.
				sb.Append(" -w -r " + DOUBLEQUOT + ROWTERMINATOR + DOUBLEQUOT + " -q");
				sb.Append(" -U " + QuoteCmdArg(m_UserId).Replace("'", "''"));
				sb.Append(" -P" + QuoteCmdArg(m_Password).Replace("'", "''"));
				sb.Append("'");
				bcpStr = sb.ToString();
			}
			catch(System.Exception ex)
			{
				sErrMsg = ex.Message;
				return false;
			}
			sErrMsg = "";
			return true;
		}

		/// <summary>
		/// 生成从数据文件导入到目标表的BULK INSERT语句
		/// </summary>
		private bool GetImportTableBCP(string TableName, string dataFileName, bool KeepIdentity, out string bcpStr, out string sErrMsg)
		{
			bcpStr = "";
			try
			{
				StringBuilder sb = new StringBuilder();
				// The table name is not qualified, so it resolves in the current database of the
				// connection that runs the statement.
				sb.Append("BULK INSERT ");
				sb.Append(TableName);
				sb.Append(" FROM '");
				sb.Append(CombinePath(m_FileDir, dataFileName).Replace("'", "''"));
				// MAXERRORS = 1 keeps a single bad row from aborting the load; KEEPNULLS loads
				// empty fields as NULL rather than column defaults.
				sb.Append("' WITH (MAXERRORS = 1, DATAFILETYPE = 'widechar',");
				sb.Append(" FIELDTERMINATOR = '" + FIELDTERMINATOR + "',");
				if(KeepIdentity)
				{
					// KEEPIDENTITY loads the identity values from the file instead of generating
					// new ones.
					sb.Append(" ROWTERMINATOR ='" + ROWTERMINATOR + "', KEEPIDENTITY,KEEPNULLS, TABLOCK) ");
				}
				else
				{
					sb.Append(" ROWTERMINATOR ='" + ROWTERMINATOR + "', KEEPNULLS, TABLOCK) ");
				}
				bcpStr = sb.ToString();
			}
			catch(System.Exception ex)
			{
				sErrMsg = ex.Message;
				return false;
			}
			sErrMsg = "";
			return true;
		}

		private string QuoteCmdArg(string value)
		{
			// A double quote, CR or LF would break out of the quoted shell argument. The
			// ArgumentException this throws is caught by GetExportTableBCP, which returns false.
			if(value.IndexOfAny(new char[]{'"', '\r', '\n'}) >= 0)
			{
				throw new ArgumentException("invalid character in bcp argument: " + value);
			}
			return DOUBLEQUOT + value + DOUBLEQUOT;
		}

		private string CombinePath(string path1, string path2)
		{
			path1 = path1.Trim();
			path2 = path2.Trim();

			// "C:\data" + "t.dat" and "C:\data\" + "t.dat" both give "C:\data\t.dat".
			if(path1.EndsWith("\\"))
				return path1 + path2;
			else
				return path1 + "\\" + path2;
		}

		private void ReplaceTableName(ref string strSql, string tableName, string tempTableName)
		{
			//the whole name, taken literally
			Regex reg = new Regex(Regex.Escape(tableName) + @"(?!\w)", RegexOptions.IgnoreCase);
			// (?!\w) stops partial matches: " GL_account" changes " GL_account where" but not "
			// GL_account_bak". Doubling '$' keeps the replacement from being read as a group
			// reference.
			strSql = reg.Replace(strSql, tempTableName.Replace("$", "$$"));
		}

#endregion
	}
}

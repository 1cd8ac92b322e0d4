/*
 * COM-visible contract for preprocessing scripts: a version to match, rewriting Strategy tags in a
 * script file, and turning one script into SQL to execute.
 */
using System;
using ADODB;
using System.Runtime.InteropServices;
namespace SelsaRo.U8.Framework
{
	/// <summary>
	/// ITransSqlScript 接口定义。
	/// </summary>
	[GuidAttribute("F05ED36C-96AC-4e7f-BE5E-472DB346F264")]
	public interface ITransSqlScript
	{
		string Version{get; set;}
		bool PreTransFile(string FileName, out string sErrMsg);
		bool GenerateBCP(ADODB.Connection cnn, string Dir, ref string PreSQL, out string ExeSQL, out string sErrMsg);
		bool RetrieveBCP(string Dir, ref string PreSQL, out string ExeSQL, out string sErrMsg);
	}
}

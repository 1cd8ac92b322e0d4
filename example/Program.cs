// Example host: does the upgrade program's part with TransSqlScript and no more.
// dotnet run --project example -- generate SCRIPT "CONNECTION STRING" DIR [VERSION]
// dotnet run --project example -- retrieve SCRIPT DIR [VERSION]
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelsaRo.U8.Framework;

namespace Example
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			bool generate = args[0] == "generate";
			string script = args[1];
			string dir = args[generate ? 3 : 2];
			ITransSqlScript trans = new TransSqlScript();
			trans.Version = args.Length > (generate ? 4 : 3) ? args[generate ? 4 : 3] : "";
			string ExeSQL, sErrMsg;
			if(generate)
			{
				//the data file names go into a copy of the script in DIR
				script = Path.Combine(dir, Path.GetFileName(script));
				File.Copy(args[1], script, true);
				if(!trans.PreTransFile(script, out sErrMsg))
				{
					Console.WriteLine("error: " + sErrMsg);
					return 1;
				}
			}
			foreach(string piece in Regex.Split(File.ReadAllText(script, Encoding.GetEncoding("GB2312")), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				string PreSQL = piece;
				bool ok = generate
					? trans.GenerateBCP(new ADODB.Connection { ConnectionString = args[2] }, dir, ref PreSQL, out ExeSQL, out sErrMsg)
					: trans.RetrieveBCP(dir, ref PreSQL, out ExeSQL, out sErrMsg);
				Console.WriteLine(ok ? ExeSQL : "error: " + sErrMsg);
				Console.WriteLine("GO");
			}
			return 0;
		}
	}
}

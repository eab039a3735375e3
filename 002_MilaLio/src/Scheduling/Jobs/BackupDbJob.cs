using System;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Backs the database up into the backup folder of csbehereglobals; the file name may hold
	/// date formats in brackets.
	/// </summary>
	public class BackupDbJob : ATypedBase<string, string>
	{
		public override (bool success, string result) DoJob(string filename, string description)
		{
			string connectionstring;
			using (var ctx = new CSBeHereEFModel.CsbehereDbContext())
				connectionstring = ctx.Database.Connection.ConnectionString;
			var name = ReplaceControlSequences(filename, DateTime.Now);
			DBUtils.BackupDBInteractive(connectionstring, name, description, true, _ => { });
			return (true, $"Záloha {name} vytvořena.");
		}

		public static readonly string ControlSequenceRegex = @"\[([^]]+)\]";
		/// <summary>
		/// Each [format] is replaced by the date formatted with that .NET format string, e.g.
		/// "db_[yyyyMMdd].bak" on 5 March 2024 becomes "db_20240305.bak".
		/// </summary>
		public static string ReplaceControlSequences(string input, DateTime date)
		{
			return Regex.Replace(input, ControlSequenceRegex, e =>
			{
				var ctrl = e.Value.Trim('[', ']');
				return date.ToString(ctrl);
			});
		}
	}
}

using System;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Text.RegularExpressions;

namespace MilaLio.Scheduling.Jobs
{
	public abstract class BackupDbJob : ATypedBase<string, string>
	{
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

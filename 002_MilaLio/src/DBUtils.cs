/*
 * Backs up a SQL Server database to a file, into the folder stored in the csbehereglobals row when
 * the schema version is 22 or higher. Both methods read that row and run BACKUP DATABASE on one
 * open connection, and the interactive one also passes progress numbers to a callback.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace MilaLio
{
	public static class DBUtils
	{
		public static void BackupDB(string connectionstring, out string backupname, out string fullbackuppath)
		{
			using (var sqlConn = new SqlConnection(connectionstring))
			{
				sqlConn.Open();
				string backupspath = string.Empty;
				var cmd = new SqlCommand("select * from csbehereglobals", sqlConn);
				SqlDataReader dr = cmd.ExecuteReader();
				//nacist cestu zalohy z nastaveni globals
				if (!dr.Read()) throw new Exception("Table csbehereglobals empty!");
				int dbversion = (int)dr["dbversion"];
				// Below version 22 the folder stays empty, and Path.Combine then returns the bare
				// file name.
				if (dbversion >= 22)
					backupspath = dr["backupspath"] == DBNull.Value ? string.Empty : (string)dr["backupspath"];
				dr.Close();

				//sestavit cestu a nazev zalohy
				backupname = $@"{sqlConn.Database}_V{dbversion}_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}";
				// The name joins database, version and local time: for database Foo at version 25
				// it is Foo_V25_ followed by a yyyyMMdd_HHmmss stamp.
				fullbackuppath = Path.Combine(backupspath, backupname);
				//nastavit a spustit prikaz zalohy
				//spustit zalohu
				var cmd2 = new SqlCommand("backup database [" + sqlConn.Database.Replace("]", "]]") + "] to disk=@fullbackuppath", sqlConn);
				cmd2.Parameters.Add("@fullbackuppath", SqlDbType.NVarChar).Value = fullbackuppath;
				cmd2.ExecuteNonQuery();
			}
		}
		public static void BackupDBInteractive(string connectionstring, string filename, string description, bool overwrite, Action<int> progressCallback)
		{
			using (var sqlConn = new SqlConnection(connectionstring))
			{
				sqlConn.Open();
				string backupspath = string.Empty;
				var cmd = new SqlCommand("select * from csbehereglobals", sqlConn);
				SqlDataReader dr = cmd.ExecuteReader();
				//nacist cestu zalohy z nastaveni globals
				if (!dr.Read())
					throw new ApplicationException("Nepodařilo se navázet spojení.");
				int dbversion = (int)dr["dbversion"];
				if (dbversion >= 22)
					backupspath = dr["backupspath"] == DBNull.Value ? string.Empty : (string)dr["backupspath"];
				dr.Close();

				int lastk = -1;
				//sestavit cestu a nazev zalohy
				var backupname = Path.Combine(backupspath, filename);
				// WITH STATS makes SQL Server report the percentage done as info messages. Only a
				// message with exactly one run of digits counts, so "10 percent processed." gives
				// 10.
				var infomessage_handler = new SqlInfoMessageEventHandler((s, e) =>
				{
					var m = System.Text.RegularExpressions.Regex.Match(e.Message, @"^\D*(\d+)\D*$");
					if (m.Success && int.TryParse(m.Groups[1].Value, out int i))
					{
						if (i > lastk)
						{
							progressCallback(i);
						}
					}
				});
				sqlConn.InfoMessage += infomessage_handler;
				try
				{
					//nastavit a spustit prikaz zalohy
					//spustit zalohu
					var cmd2 = new SqlCommand("backup database [" + sqlConn.Database.Replace("]", "]]") + $"] to disk=@backupname with stats, description=@desc" + (overwrite ? ", init" : ""), sqlConn)
					{
						Parameters =
						{
							{ "@backupname", SqlDbType.NVarChar },
							{ "@desc", SqlDbType.NVarChar }
						}
					};
					// With overwrite, INIT replaces the backup sets already in the file rather
					// than appending to them; a null description is sent as an empty string.
					cmd2.Parameters["@backupname"].Value = backupname;
					cmd2.Parameters["@desc"].Value = description ?? string.Empty;
					cmd2.ExecuteScalar();
				}
				finally
				{
					sqlConn.InfoMessage -= infomessage_handler;
				}
			}
		}
	}
}

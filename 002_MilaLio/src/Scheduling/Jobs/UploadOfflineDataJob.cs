/*
 * Job that pushes offline authorization data to each controller that both the database knows and
 * the service reports as connected, then reports how many uploads returned true.
 */
using CSBeHereEFModel;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Data.Entity;
using System.Collections.Generic;
using System.Linq;

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Uploads the offline authorization data to every connected controller the database knows,
	/// where they differ.
	/// </summary>
	public class UploadOfflineDataJob : ATypedBase
	{
		public override (bool success, string result) DoJob()
		{
			var service = CSBeHereSrvAccess.CSBehereSrvConnection.Instance.Connection;
			var connected = service.GetConnectedControllersAsync().GetAwaiter().GetResult();
			List<controller> controllers;
			// All controllers are loaded first so their serial numbers can be matched element by
			// element in memory; a row without a serial number never matches.
			using (var ctx = new CsbehereDbContext())
				controllers = ctx.controllers.ToList().Where(c => c.serialnr != null && connected.Any(ci => ci.serialnr != null && ci.serialnr.SequenceEqual(c.serialnr))).ToList();
			var changed = controllers.Count(c => service.UploadOfflineAuthorizationAsync(c.controllerid, true).GetAwaiter().GetResult());
			return (true, $"Data nahrána do {changed} z {controllers.Count} řadičů.");
		}
	}
}

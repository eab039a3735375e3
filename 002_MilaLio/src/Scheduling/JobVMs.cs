/*
 * View models for the scheduled jobs, found by JobScheduler.JobViewModels through their
 * JobMetadata attribute. Each pairs a display name with a job type and exposes string parameters
 * under the JobParam names used as job data keys. ValidationErrors checks those parameter strings.
 */
using System.Collections.Generic;
using System.Linq;
using MilaLio.Scheduling.Jobs;

namespace MilaLio.Scheduling
{
	[JobMetadata(DisplayName = "Záloha databáze", JobType = typeof(BackupDbJob))]
	public class BackupDbJobVM : AJobVMBase
	{
		/// <summary>
		/// The backup's file name; [format] is the date in that format, e.g. db_[yyyyMMdd].bak.
		/// </summary>
		[JobParam(ParameterName = "filename")]
		public string FileName { get; set; } = "CsBeHere_[yyyyMMdd_HHmm].bak";

		[JobParam(ParameterName = "description")]
		public string Description { get; set; } = "";

		/// <summary>
		/// Only a blank or whitespace name is an error; the bracketed date format is not checked.
		/// </summary>
		public override IEnumerable<string> ValidationErrors
			=> string.IsNullOrWhiteSpace(FileName) ? new[] { "Chybí název souboru zálohy." } : Enumerable.Empty<string>();
	}

	[JobMetadata(DisplayName = "Mazání historie úloh", JobType = typeof(DeleteJobHistoryJob))]
	public class DeleteJobHistoryJobVM : AJobVMBase
	{
		/// <summary>
		/// Runs that finished more days ago are deleted.
		/// </summary>
		[JobParam(ParameterName = "olderthandays")]
		public string OlderThanDays { get; set; } = "30";

		/// <summary>
		/// "0" and "30" pass, while "-1", "abc" or an empty string give the error.
		/// </summary>
		public override IEnumerable<string> ValidationErrors
			=> int.TryParse(OlderThanDays, out var d) && d >= 0 ? Enumerable.Empty<string>() : new[] { "Počet dní musí být nezáporné celé číslo." };
	}

	[JobMetadata(DisplayName = "Předpis přesunu", JobType = typeof(RelocationRuleJob))]
	public class RelocationRuleJobVM : AJobVMBase
	{
		/// <summary>
		/// The id of the rule; empty: every rule.
		/// </summary>
		[JobParam(ParameterName = "relocationruleid")]
		public string RelocationRuleId { get; set; } = "";

		/// <summary>
		/// Blank means every rule; "12" and even "-5" pass, since int.TryParse accepts a sign,
		/// while "12a" fails.
		/// </summary>
		public override IEnumerable<string> ValidationErrors
			=> string.IsNullOrWhiteSpace(RelocationRuleId) || int.TryParse(RelocationRuleId, out _) ? Enumerable.Empty<string>() : new[] { "Číslo předpisu musí být celé číslo." };
	}

	/// <summary>
	/// Declares no parameters of its own.
	/// </summary>
	[JobMetadata(DisplayName = "Nahrání offline dat do řadičů", JobType = typeof(UploadOfflineDataJob))]
	public class UploadOfflineDataJobVM : AJobVMBase
	{
	}
}

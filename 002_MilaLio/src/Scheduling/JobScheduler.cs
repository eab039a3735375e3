using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using CSBeHereEFModel;
using Quartz;
using Quartz.Impl;

namespace MilaLio.Scheduling
{
	/// <summary>
	/// Runs the scheduled jobs of the database with Quartz: a job per scheduledjob row, keyed by
	/// the row's id, with its parameters and its cron trigger.
	/// </summary>
	public static class JobScheduler
	{
		private static IScheduler scheduler;

		public static async Task Start()
		{
			scheduler = await new StdSchedulerFactory().GetScheduler();
			await Reload();
			await scheduler.Start();
		}

		/// <summary>
		/// Schedules the rows anew; without a running scheduler it does nothing.
		/// </summary>
		public static async Task Reload()
		{
			if (scheduler == null)
				return;
			List<scheduledjob> rows;
			using (var ctx = new CsbehereDbContext())
				rows = ctx.scheduledjobs.ToList();
			await scheduler.Clear();
			foreach (var (row, type) in rows.Where(r => !string.IsNullOrEmpty(r.cronexpression)).Select(r => (r, JobType(r.jobtype))).Where(j => j.Item2 != null))
				await scheduler.ScheduleJob(
					JobBuilder.Create(type).WithIdentity(row.scheduledjobid.ToString()).UsingJobData(ToMap(row.jobdata)).Build(),
					TriggerBuilder.Create().WithIdentity("1", row.scheduledjobid.ToString()).WithCronSchedule(row.cronexpression).Build());
		}

		/// <summary>
		/// The job type of the name, looked for in the loaded assemblies too (add-ins).
		/// </summary>
		public static Type JobType(string name)
			=> name == null ? null : Type.GetType(name) ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

		/// <summary>
		/// The view models of the job types, with their metadata, from the loaded assemblies.
		/// </summary>
		public static IEnumerable<(JobMetadataAttribute metadata, Type viewmodel)> JobViewModels
			=> AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
				.Where(t => typeof(AJobVMBase).IsAssignableFrom(t) && !t.IsAbstract)
				.Select(t => (t.GetCustomAttribute<JobMetadataAttribute>(), t)).Where(m => m.Item1 != null);

		public static JobDataMap ToMap(string jobdata)
			=> new JobDataMap((IDictionary<string, object>)(string.IsNullOrEmpty(jobdata) ? new Dictionary<string, object>()
				: JsonSerializer.Deserialize<Dictionary<string, string>>(jobdata).ToDictionary(kv => kv.Key, kv => (object)kv.Value)));

		public static string ToText(JobDataMap map) => JsonSerializer.Serialize(map.ToDictionary(kv => kv.Key, kv => kv.Value?.ToString()));
	}
}

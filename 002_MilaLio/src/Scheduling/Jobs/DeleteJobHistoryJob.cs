using CSBeHereEFModel;
using System.Linq;
using System.Linq.Expressions;

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Deletes the records of job runs that finished more days ago than its parameter says.
	/// </summary>
	public class DeleteJobHistoryJob : ATypedBase<string>
	{
		public override (bool success, string result) DoJob(string olderthandays)
		{
			using (var ctx = new CsbehereDbContext())
			{
				var old = ToDelete(ctx.executioninfoes, System.DateTime.Now, int.Parse(olderthandays)).ToList();
				ctx.executioninfoes.RemoveRange(old);
				ctx.SaveChanges();
				return (true, $"Smazáno {old.Count} záznamů o bězích úloh.");
			}
		}

		public static IQueryable<executioninfo> ToDelete(IQueryable<executioninfo> runs, System.DateTime now, int olderthandays)
		{
			var limit = now.AddDays(-olderthandays);
			return runs.Where(ei => ei.finish < limit);
		}
	}
}

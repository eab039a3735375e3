namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Applies the relocation rule of the id its parameter gives; empty: every rule.
	/// </summary>
	public class RelocationRuleJob : ATypedBase<string>
	{
		public override (bool success, string result) DoJob(string relocationruleid)
		{
			using (var ctx = new CSBeHereEFModel.CsbehereDbContext())
				return (true, $"{ctx.applyrelocationrules(null, null, string.IsNullOrWhiteSpace(relocationruleid) ? (int?)null : int.Parse(relocationruleid))} osob přesunuto.");
		}
	}
}

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Takes one string parameter from the job data map.
	/// </summary>
	public abstract class RelocationRuleJob : ATypedBase<string>
	{
	}
}

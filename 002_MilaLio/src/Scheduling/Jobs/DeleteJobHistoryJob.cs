using CSBeHereEFModel;
using System.Linq.Expressions;

namespace MilaLio.Scheduling.Jobs
{
	/// <summary>
	/// Takes one string parameter from the job data map.
	/// </summary>
	public abstract class DeleteJobHistoryJob : ATypedBase<string>
	{
	}
}

using System.Collections.Generic;
using Quartz;

namespace MilaLio.Scheduling
{
	/// <summary>
	/// A model kept in a job data map.
	/// </summary>
	public interface IPersistableModel
	{
		bool LoadFrom(JobDataMap map);
		bool SaveTo(JobDataMap map);
		IEnumerable<string> ValidationErrors { get; }
	}
}

/*
 * Class attribute that pairs a job class with a display name and a Type.
 */
using System;

namespace MilaLio.Scheduling
{
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class JobMetadataAttribute : Attribute
	{
		public string DisplayName { get; set; }
		public Type JobType { get; set; }
	}
}

/*
 * Marks a property whose value AJobVMBase copies under ParameterName.
 */
using System;

namespace MilaLio.Scheduling
{
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
	public class JobParamAttribute : Attribute
	{
		public string ParameterName { get; set; }
	}
}

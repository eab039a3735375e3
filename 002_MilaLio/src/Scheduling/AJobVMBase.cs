/*
 * View model base that copies the public instance properties marked with JobParam to and from a
 * Quartz JobDataMap, keyed by each attribute's ParameterName.
 */
using Lantavex.Base;
using Quartz;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MilaLio.Scheduling
{
	public abstract class AJobVMBase : VMBase, IPersistableModel
	{
		protected virtual IEnumerable<PropertyInfo> ParamProperties => GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
			.Where(pi => pi.GetCustomAttribute<JobParamAttribute>() != null);

		public bool LoadFrom(JobDataMap map)
		{
			foreach (var pp in ParamProperties)
			{
				var jp = pp.GetCustomAttribute<JobParamAttribute>();
				// A key absent from the map leaves the property as it was, while SaveTo writes
				// every marked property, nulls included.
				if (map.TryGetValue(jp.ParameterName, out var v))
					pp.SetValue(this, v);
			}
			return true;
		}

		public bool SaveTo(JobDataMap map)
		{
			foreach (var pp in ParamProperties)
			{
				var jp = pp.GetCustomAttribute<JobParamAttribute>();
				map.Put(jp.ParameterName, pp.GetValue(this));
			}
			return true;
		}

		public virtual IEnumerable<string> ValidationErrors { get; } = Enumerable.Empty<string>();
	}
}

/*
 * Adapts AJobBase to subclasses whose DoJob declares zero to three typed parameters. Each argument
 * is filled from the merged job data by the name of its parameter.
 */
using Quartz;
using System;

namespace MilaLio.Scheduling
{
	public abstract class ATypedBase : AJobBase
	{
		public abstract (bool success, string result) DoJob();
		protected override (bool success, string result) CallJob(IJobExecutionContext context)
		{
			return DoJob();
		}
	}
	public abstract class ATypedBase<T> : AJobBase
	{
		public abstract (bool success, string result) DoJob(T item1);
		protected override (bool success, string result) CallJob(IJobExecutionContext context)
		{
			Func<T, (bool success, string result)> call = DoJob;
			// The delegate resolves to the most-derived override, so that override's parameter
			// names become the keys; BackupDbJob's override reads "filename" and "description". A
			// missing key gives null, and casting null to a value type throws.
			var pinfo = call.Method.GetParameters();
			return DoJob((T)context.MergedJobDataMap.Get(pinfo[0].Name));
		}
	}
	public abstract class ATypedBase<T1, T2> : AJobBase
	{
		public abstract (bool success, string result) DoJob(T1 item1, T2 item2);
		protected override (bool success, string result) CallJob(IJobExecutionContext context)
		{
			Func<T1, T2, (bool success, string result)> call = DoJob;
			var pinfo = call.Method.GetParameters();
			return DoJob((T1)context.MergedJobDataMap.Get(pinfo[0].Name), (T2)context.MergedJobDataMap.Get(pinfo[1].Name));
		}
	}
	public abstract class ATypedBase<T1, T2, T3> : AJobBase
	{
		public abstract (bool success, string result) DoJob(T1 item1, T2 item2, T3 item3);
		protected override (bool success, string result) CallJob(IJobExecutionContext context)
		{
			Func<T1, T2, T3, (bool success, string result)> call = DoJob;
			var pinfo = call.Method.GetParameters();
			return DoJob((T1)context.MergedJobDataMap.Get(pinfo[0].Name), (T2)context.MergedJobDataMap.Get(pinfo[1].Name), (T3)context.MergedJobDataMap.Get(pinfo[2].Name));
		}
	}
}

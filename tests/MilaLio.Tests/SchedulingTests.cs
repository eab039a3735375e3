/*
 * Checks the Quartz job plumbing. Job data is stored as JSON text and bound to DoJob parameters by
 * name. Job view models save and load under those same names. Date sequences in backup file names
 * are expanded, and old execution history is selected by finish time. Context builds a real
 * execution context around a job instance with no running scheduler.
 */
using System;
using System.Linq;
using System.Reflection;
using CSBeHereEFModel;
using MilaLio.Scheduling;
using MilaLio.Scheduling.Jobs;
using Quartz;
using Quartz.Impl;
using Quartz.Spi;
using Xunit;

namespace MilaLio.Tests
{
    public class SchedulingTests
    {
        /// <summary>
        /// EchoJob joins its two arguments in parameter order, so the result shows which JSON value
        /// reached which parameter.
        /// </summary>
        class EchoJob : ATypedBase<string, string>
        {
            public override (bool success, string result) DoJob(string filename, string description) => (true, filename + "|" + description);

            public (bool success, string result) Run(IJobExecutionContext context) => CallJob(context);
        }

        static IJobExecutionContext Context(IJob job, string jobdata)
        {
            var detail = JobBuilder.Create(job.GetType()).WithIdentity("7").UsingJobData(JobScheduler.ToMap(jobdata)).Build();
            var trigger = (IOperableTrigger)TriggerBuilder.Create().WithIdentity("1", "7").StartNow().Build();
            return new JobExecutionContextImpl(null, new TriggerFiredBundle(detail, trigger, null, false, DateTimeOffset.Now, null, null, null), job);
        }

        [Fact]
        public void JobParametersBindByTheNamesOfDoJob()
        {
            var job = new EchoJob();

            // The JSON gives description before filename, the reverse of DoJob's order, so binding
            // by position would give the reverse of the expected result.
            var result = job.Run(Context(job, "{\"description\":\"noční\",\"filename\":\"db.bak\"}"));

            Assert.Equal((true, "db.bak|noční"), result);
        }

        [Fact]
        public void JobViewModelsSaveAndLoadUnderTheNamesTheirJobsTake()
        {
            var vm = new BackupDbJobVM { FileName = "x_[yyyy].bak", Description = "d" };
            var map = new JobDataMap();
            vm.SaveTo(map);

            var loaded = new BackupDbJobVM();
            loaded.LoadFrom(JobScheduler.ToMap(JobScheduler.ToText(map)));
            Assert.Equal(("x_[yyyy].bak", "d"), (loaded.FileName, loaded.Description));

            // The test expects four registered view models. For each, the JobParam names must
            // match, as a set, the parameters of the DoJob declared on its own job type.
            Assert.Equal(4, JobScheduler.JobViewModels.Count());
            foreach (var (metadata, viewmodel) in JobScheduler.JobViewModels)
            {
                var names = viewmodel.GetProperties().Select(p => p.GetCustomAttribute<JobParamAttribute>()?.ParameterName).Where(n => n != null);
                var doJob = metadata.JobType.GetMethods().Single(m => m.Name == "DoJob" && m.DeclaringType == metadata.JobType);
                Assert.Equal(doJob.GetParameters().Select(p => p.Name).OrderBy(n => n), names.OrderBy(n => n));
            }
        }

        [Fact]
        public void ControlSequencesBecomeTheDateInTheirFormat()
        {
            // Each bracketed sequence is formatted from the given time, and a name with no
            // brackets comes back unchanged.
            Assert.Equal("db_20240305_0730.bak", BackupDbJob.ReplaceControlSequences("db_[yyyyMMdd]_[HHmm].bak", new DateTime(2024, 3, 5, 7, 30, 0)));
            Assert.Equal("plain.bak", BackupDbJob.ReplaceControlSequences("plain.bak", DateTime.Now));
        }

        [Fact]
        public void HistoryDeletionSelectsRunsFinishedBeforeTheLimit()
        {
            var now = new DateTime(2024, 3, 31, 12, 0, 0);
            // Each run's id equals its age in days, so with a 30-day limit only the runs finished
            // 40 and 31 days ago are selected.
            var runs = new[] { 40, 31, 29, 0 }.Select(d => new executioninfo { executioninfoid = d, finish = now.AddDays(-d) }).AsQueryable();

            Assert.Equal(new[] { 40, 31 }, DeleteJobHistoryJob.ToDelete(runs, now, 30).Select(ei => ei.executioninfoid));
        }
    }
}

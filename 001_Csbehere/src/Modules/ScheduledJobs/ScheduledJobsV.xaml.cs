/*
 * Lists the scheduled jobs sorted by name, shows the latest runs of the selected one, and edits
 * jobs in a modal dialog. ScheduledJobsVM owns the list and the context buttons. New and Edit hand
 * a row to ScheduledJobEditVM, which builds the parameter list from the chosen job type's view
 * model and validates the parameters and the cron text. After the dialog confirms, the edit view
 * model writes into a row tracked by a fresh database context, then the list reloads and
 * JobScheduler.Reload runs. Each database access opens and disposes its own short-lived context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CSBeHereEFModel;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using MilaLio.Scheduling;
using Quartz;

namespace Csbehere.Modules.ScheduledJobs
{
    class ScheduledJobsModuleInfo : ModuleInfoAttribute
    {
        public ScheduledJobsModuleInfo() : base("ScheduledJobs", TreePositions.Sprava.Zarizeni, Properties.Labels.NaplanovaneUlohy, AccessLevelNames.Simple) { }
    }

    [ScheduledJobsModuleInfo]
    public partial class ScheduledJobsV : UserControl
    {
        public ScheduledJobsV()
        {
            InitializeComponent();
            DataContext = new ScheduledJobsVM();
        }
    }

    /// <summary>
    /// The scheduled jobs with their last runs; every change reschedules them.
    /// </summary>
    public class ScheduledJobsVM : VMBase, IHasContextButtons
    {
        private List<scheduledjob> jobs;
        private scheduledjob selected;
        private List<executioninfo> runs;

        public ScheduledJobsVM()
        {
            // A new job starts with failure notification switched on; Edit and Delete stay
            // disabled until a row is selected.
            ContextButtons = new[]
            {
                new ButtonData { Label = Properties.Labels.Novy, Command = new RelayCommand(() => Edit(new scheduledjob { notifyiffailed = true })), Drawing = (Drawing)Application.Current.FindResource("DG_New"), Key = Key.N, Modifiers = ModifierKeys.Control },
                new ButtonData { Label = Properties.Labels.Upravit, Command = new RelayCommand(() => Edit(Selected), () => Selected != null), Drawing = (Drawing)Application.Current.FindResource("DG_Edit"), Key = Key.F2 },
                new ButtonData { Label = Properties.Labels.Smazat, Command = new RelayCommand(Delete, () => Selected != null), Drawing = (Drawing)Application.Current.FindResource("DG_Delete") },
                new ButtonData { Label = Properties.Labels.Aktualizovat, Command = new RelayCommand(Load), Drawing = (Drawing)Application.Current.FindResource("DG_Refresh"), Key = Key.F5 }
            };
            Load();
        }

        public string TabTitle => Properties.Labels.NaplanovaneUlohy;
        public IEnumerable<ButtonData> ContextButtons { get; }
        public List<scheduledjob> Jobs { get => jobs; private set => SetProperty(ref jobs, value); }
        public List<executioninfo> Runs { get => runs; private set => SetProperty(ref runs, value); }

        public scheduledjob Selected
        {
            get => selected;
            set
            {
                // The runs are queried on every selection change: the 20 newest by start time for
                // the selected job id, or null when nothing is selected.
                SetProperty(ref selected, value);
                using (var ctx = new CsbehereDbContext())
                    Runs = value == null ? null : ctx.executioninfoes.Where(ei => ei.scheduledjobid == value.scheduledjobid).OrderByDescending(ei => ei.start).Take(20).ToList();
            }
        }

        /// <summary>
        /// Replaces the whole list, so the previous Selected object no longer belongs to it.
        /// </summary>
        private void Load()
        {
            using (var ctx = new CsbehereDbContext())
                Jobs = ctx.scheduledjobs.OrderBy(j => j.friendlyname).ToList();
        }

        /// <summary>
        /// The dialog edits a copy held by the view model, so a cancelled dialog leaves the job and
        /// the database untouched.
        /// </summary>
        private void Edit(scheduledjob job)
        {
            var vm = new ScheduledJobEditVM(job);
            if (new ScheduledJobDialog { DataContext = vm, Owner = Application.Current.MainWindow }.ShowDialog() != true)
                return;
            using (var ctx = new CsbehereDbContext())
            {
                // Id 0 marks a row never saved, such as the one from New, so a new row is added;
                // otherwise the stored row is fetched by id so this context tracks it before
                // SaveTo overwrites its fields.
                var row = job.scheduledjobid == 0 ? ctx.scheduledjobs.Add(new scheduledjob()) : ctx.scheduledjobs.Find(job.scheduledjobid);
                vm.SaveTo(row);
                ctx.SaveChanges();
            }
            Changed();
        }

        private void Delete()
        {
            if (MessageBox.Show($"Opravdu smazat úlohu {Selected.friendlyname}?", Properties.Labels.Smazat, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            using (var ctx = new CsbehereDbContext())
            {
                // Selected came from a context that is already disposed, so the row is fetched
                // again here to be tracked and removable.
                ctx.scheduledjobs.Remove(ctx.scheduledjobs.Find(Selected.scheduledjobid));
                ctx.SaveChanges();
            }
            Changed();
        }

        /// <summary>
        /// Runs after each save or delete, so the list and JobScheduler.Reload both see the change.
        /// </summary>
        private void Changed()
        {
            Load();
            JobScheduler.Reload();
        }
    }

    /// <summary>
    /// A job's name, type, parameters (through the type's view model), cron trigger and
    /// notification.
    /// </summary>
    public class ScheduledJobEditVM : VMBase
    {
        /// <summary>
        /// Exposes one JobParam-marked property of the job type's view model to the dialog. It
        /// reads and writes through reflection on owner.jobvm. A property that does not hold a
        /// string reads as null.
        /// </summary>
        public class Param
        {
            private readonly ScheduledJobEditVM owner;
            private readonly PropertyInfo property;

            public Param(ScheduledJobEditVM owner, PropertyInfo property)
            {
                this.owner = owner;
                this.property = property;
            }

            public string Name => property.GetCustomAttribute<JobParamAttribute>().ParameterName;
            /// <summary>
            /// Errors is raised after each write because the job view model's validation can depend
            /// on the new value.
            /// </summary>
            public string Value { get => property.GetValue(owner.jobvm) as string; set { property.SetValue(owner.jobvm, value); owner.RaisePropertyChanged(nameof(Errors)); } }
        }

        /// <summary>
        /// Stays as a default tuple of nulls when the stored type name matches no known job type.
        /// </summary>
        private (JobMetadataAttribute metadata, Type viewmodel) jobtype;
        private AJobVMBase jobvm;
        private string cron;

        public ScheduledJobEditVM(scheduledjob job)
        {
            Name = job.friendlyname;
            NotifyIfFailed = job.notifyiffailed;
            // A job without a cron text gets a Quartz default of seconds, minutes and hours 0 0 2,
            // which runs daily at 02:00.
            cron = job.cronexpression ?? "0 0 2 * * ?";
            JobTypes = JobScheduler.JobViewModels.ToList();
            // Matches on the type's full name. A new job has no type, so the default tuple is
            // passed, jobvm stays null and Errors reports the missing type.
            SetJobType(JobTypes.FirstOrDefault(t => t.metadata.JobType.FullName == job.jobtype), job.jobdata);
        }

        public string Name { get; set; }
        public bool NotifyIfFailed { get; set; }
        public string Cron { get => cron; set { cron = value; RaisePropertyChanged(nameof(Errors)); } }
        public List<(JobMetadataAttribute metadata, Type viewmodel)> JobTypes { get; }
        public IEnumerable<string> JobTypeNames => JobTypes.Select(t => t.metadata.DisplayName);
        /// <summary>
        /// Choosing a type by display name passes no job data, so the new view model loads from
        /// JobScheduler.ToMap(null) rather than the old parameters. Single throws when no type, or
        /// more than one, has that display name.
        /// </summary>
        public string JobType { get => jobtype.metadata?.DisplayName; set => SetJobType(JobTypes.Single(t => t.metadata.DisplayName == value), null); }
        public List<Param> Params { get; private set; } = new List<Param>();

        /// <summary>
        /// Example: with no type chosen and cron text "abc", two messages come out. A null Cron is
        /// checked as an empty string.
        /// </summary>
        public IEnumerable<string> Errors
            => (jobvm == null ? new[] { "Není vybrán druh úlohy." } : jobvm.ValidationErrors)
                .Concat(CronExpression.IsValidExpression(Cron ?? "") ? Enumerable.Empty<string>() : new[] { "Neplatný výraz cron." });

        /// <summary>
        /// The order matters: the view model must exist and be loaded before Params reflects over
        /// its properties, and the notifications go last so bindings read the finished state.
        /// </summary>
        private void SetJobType((JobMetadataAttribute metadata, Type viewmodel) type, string jobdata)
        {
            jobtype = type;
            jobvm = type.viewmodel == null ? null : (AJobVMBase)Activator.CreateInstance(type.viewmodel);
            jobvm?.LoadFrom(JobScheduler.ToMap(jobdata));
            Params = jobvm == null ? new List<Param>() : jobvm.GetType().GetProperties().Where(p => p.GetCustomAttribute<JobParamAttribute>() != null).Select(p => new Param(this, p)).ToList();
            RaisePropertyChanged(nameof(Params));
            RaisePropertyChanged(nameof(JobType));
            RaisePropertyChanged(nameof(Errors));
        }

        /// <summary>
        /// Edit calls this only after the dialog confirmed, which requires an empty Errors list and
        /// therefore a non-null jobvm. The job data map is filled by the job view model and stored
        /// as text.
        /// </summary>
        public void SaveTo(scheduledjob row)
        {
            var map = new JobDataMap();
            jobvm.SaveTo(map);
            row.friendlyname = Name;
            row.notifyiffailed = NotifyIfFailed;
            row.cronexpression = Cron;
            row.jobtype = jobtype.metadata.JobType.FullName;
            row.jobdata = JobScheduler.ToText(map);
        }
    }
}

/*
 * Quartz job base that runs a subclass's work and records the run as an executioninfo row. The job
 * key name is the id of the scheduledjob row, and a missing row unschedules the job. The outcome,
 * the timing and any logged exception are saved, and failures can be mailed to the notification
 * addresses.
 */
using CSBeHereEFModel;
using Quartz;
using System;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;

namespace MilaLio.Scheduling
{
	public abstract class AJobBase : IJob
	{
		protected abstract (bool success, string result) CallJob(IJobExecutionContext context);

		public Task Execute(IJobExecutionContext context)
		{
			return Task.Run(() =>
			{
				var st = DateTime.Now;
				var scheduledjobid = int.Parse(context.JobDetail.Key.Name);

				using (var ctx = new CsbehereDbContext())
				{
					var job = ctx.scheduledjobs.Find(scheduledjobid);
					if (job == null)
					{
						context.Scheduler.DeleteJob(context.JobDetail.Key);
						return;
					}

					var ei = new executioninfo
					{
						start = st,
						scheduledjobid = scheduledjobid
					};
					string result, exlog;
					try
					{
						// A trigger key name that is a number is stored as the trigger number; the
						// scheduled fire time is converted to local time.
						if (int.TryParse(context.Trigger.Key.Name, out int triggerno))
							ei.triggerno = triggerno;
						ei.scheduled = context.ScheduledFireTimeUtc?.ToLocalTime().DateTime;

						(ei.success, result) = CallJob(context);
						exlog = string.Empty;
					}
					catch (Exception ex)
					{
						ei.success = false;
						result = ex.Message;
						// An AggregateException also lists each inner message on its own line,
						// indented by two spaces.
						if (ex is AggregateException agex)
							exlog = string.Join(Environment.NewLine, agex.InnerExceptions.Select(ie => "  " + ie.Message));
						else
							exlog = string.Empty;
						ei.exceptionlogid = Logging.ExceptionLogging.SaveToDb(ex).id;
					}

					try
					{
						ei.finish = DateTime.Now;
						// The result is cut to 300 characters, so a 450-character message keeps
						// its first 300; a null result becomes an empty string.
						ei.result = result == null ? string.Empty : result.Length <= 300 ? result : result.Substring(0, 300);
						ctx.executioninfoes.Add(ei);
						ctx.SaveChanges();
					}
					catch (Exception ex)
					{
						// When saving the run fails, a mail goes out even for a successful run,
						// carrying the save error, and the usual notice below is skipped.
						if (job.notifyiffailed)
							if (ei.success)
								notify_on_failure($"Úspěšné provedení úlohy {job.friendlyname} se nepodařilo zapsat do databáze",
									result + "\n" + ex.Message, ctx, job);
							else
								notify_on_failure($"Naplánovaná úloha {job.friendlyname} selhala", result + "\n" + exlog +
									"\nNeúspěšné provedení se nepodařilo zapsat do databáze: " + ex.Message,
									ctx, job);
						return;
					}
					if (job.notifyiffailed && !ei.success)
						notify_on_failure($"Naplánovaná úloha {job.friendlyname} selhala", result + "\n" + exlog, ctx, job);
				}

				void notify_on_failure(string subj, string body, CsbehereDbContext ctx, scheduledjob job)
				{
					// SingleOrDefault allows at most one settings row. Without one, nothing is
					// sent and the throw faults the returned task.
					var smtp = ctx.smtpsettings.SingleOrDefault();
					if (smtp != null)
					{
						var tasks = new System.Collections.Generic.List<Task>();
						foreach (var ge in ctx.globalemails.Where(ge => ge.notifyfailedjobs == true))
						{
							var email = smtp.GetMessage(ge.email);
							email.Subject = subj;
							email.Body = body;
							// A client sends one message at a time, so each recipient gets its own;
							// both are released when the send is over.
							var smtpclient = smtp.CreateClient();
							tasks.Add(smtpclient.SendMailAsync(email).ContinueWith(t => { smtpclient.Dispose(); email.Dispose(); return t; }).Unwrap());

						}
						Task.WaitAll(tasks.ToArray());
					}
					else
						throw new Exception($"Information about failed job {job.friendlyname} ({body}) could not be distributed to clients, because SMTP is not configured");
				}
			});
		}
	}
}

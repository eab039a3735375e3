/*
 * A view model for a cumulative monthly work report. It tracks a selected person, month and duty,
 * and lazily loads the person's duties that overlap the month. SetupReportFor is the shared core:
 * it fills a local report with daily presence rows, per-activity totals, working-time fund and
 * balance parameters. ZobrazReport renders one duty into an on-screen viewer. MassPrint, MassEmail
 * and MassPDF loop over duties picked in a selection dialog and reuse one report instance,
 * producing EMF print pages, PDF mail attachments or PDF files. Changing person or month clears
 * the cached duty list so the next read of Duties queries again.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MilaLio.Utils;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using CSBeHereEFModel;
using Csbehere.Utils;
using Lantavex.UI.Desktop;
using Lantavex.UI.Generic;
using Lantavex.Base;
using Csbehere.Utils.Converters;
using System.Data.Entity.Infrastructure;
using Csbehere.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.Reporting.WinForms;
using MilaLio;

namespace Csbehere.Modules.VykazPraceKum
{
	/// <summary>
	/// Implementing IHasContextButtons lets the bulk print, e-mail and PDF actions appear as
	/// context buttons next to the tab.
	/// </summary>
	class VykazPraceKumVM : VMBase, IHasContextButtons
	{
		public string TabTitle { get { return Csbehere.Properties.Labels.VykazPraceKumulativni; } }

		/// <summary>
		/// With no person selected Duties is null, so the null-conditional leaves SelectedDuty null
		/// instead of throwing.
		/// </summary>
		void SelectDutyIfSingle() { SelectedDuty = Duties?.DefaultIfNotSingle(); }

		int? _selectedPersonId;
		public int? SelectedPersonId
		{
			get { return _selectedPersonId; }
			set {
				if (SetProperty(ref _selectedPersonId, value))
				{
					// Dropping the cache makes the Duties getter requery for the new person, which
					// SelectDutyIfSingle triggers right away.
					_duties = null;
					SelectDutyIfSingle();
					RaisePropertyChanged("SelectedPersonId");
					RaisePropertyChanged("Duties");
				}
			}
		}

		DateTime _displaydate;
		public DateTime DisplayDate
		{
			get { return _displaydate; }
			set {
				// Only the first day of a month is accepted; a value on day 15 throws, because
				// Duties and the report both treat DisplayDate as the start of a one-month window.
				if (new DateTime(value.Year, value.Month, 1) != value) throw new InvalidOperationException("First day of month expected");
				if (_displaydate != value)
				{
					_displaydate = value;
					// The previous duty is kept if it still overlaps the new month, but it is
					// looked up again in the reloaded list, because the SelectedDuty setter
					// compares by reference and the list should hold the selected instance.
					var oldduty = SelectedDuty;
					_duties = null;
					if (oldduty == null || Duties.SingleOrDefault(d => d.persondutyid == oldduty.persondutyid) == null)
						SelectDutyIfSingle();
					else
						SelectedDuty = Duties.Single(d => d.persondutyid == oldduty.persondutyid);
					RaisePropertyChanged("Duties");
				}
			}
		}

		List<personduty> _duties;
		public List<personduty> Duties
		{
			get
			{
				if (_duties == null && SelectedPersonId != null)
				{
					// The window is half-open: a duty matches if it starts before the first of the
					// next month and ends on or after DisplayDate, and a null todate counts as
					// still running.
					var enddate = DisplayDate.AddMonths(1);
					using (CsbehereDbContext ctx = new CsbehereDbContext())
						_duties = ctx.personduties
							.Where(pd => pd.personid == SelectedPersonId && pd.fromdate < enddate && (pd.todate == null || pd.todate >= DisplayDate))
							.Include(pd => pd.person).Include(pd => pd.person.team)
							.ToList();
				}
				// Stays null while no person is selected.
				return _duties;
			}
		}

		personduty _selectedDuty;
		public personduty SelectedDuty
		{
			get { return _selectedDuty; }
			set {
				// Reference comparison, so an equal duty loaded by another context still counts as
				// a change and raises the notification.
				if (value != _selectedDuty)
				{
					_selectedDuty = value;
					RaisePropertyChanged("SelectedDuty");
				}
			}
		}

		/// <summary>
		/// Truncates to whole minutes. For example, 7.5 hours gives 450 minutes and "07:30", and
		/// 1.99 hours gives 119 minutes and "01:59".
		/// </summary>
		static string FormatHoursAsHoursAndMinutes(decimal hours)
		{
			var minutes = (int)(hours * 60);
			return $"{minutes / 60:00}:{minutes % 60:00}";
		}

		/// <summary>
		/// Uses its own context so it can run for any duty id, not just the selected one.
		/// DataSources are cleared first, so one LocalReport can be reused across duties. The
		/// missing-authorization list is returned instead of shown, which lets the callers decide
		/// whether to warn.
		/// </summary>
		void SetupReportFor(LocalReport rep, int persondutyid, out List<onepresence> authorizationsmissing)
		{
			var nexttom = DisplayDate.AddMonths(1);
			using (var ctx = new CsbehereDbContext())
			{
				var personDuty = ctx.personduties.Single(pd => pd.persondutyid == persondutyid);
				// Matched on DisplayDate, the month start. When no record exists, pdmws is null
				// and all balance parameters except Rozdil become null.
				var pdmws = personDuty.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month == this.DisplayDate);
				// Presence is computed only for this person and month. Of the resulting per-duty
				// records, the one for this duty is taken, or null when it has none.
				var personpresences = new PresenceComputer(ctx, DisplayDate, nexttom, new[] { personDuty.personid }).computecombinedpresence_all().SingleOrDefault(p => p.persondutyid == personDuty.persondutyid);
				List<onepresence> presence;
				if (personpresences != null)
				{
					// Meal tickets are filled in before the list is copied and filtered, so the
					// Stravenky sums below see the filled values.
					mealticketcomputations.fillmealtickes(personpresences.presence, personDuty.mealticketafterhours);
					presence = personpresences.presence.ToList();
				}
				else
					presence = Enumerable.Empty<onepresence>().ToList();
				// The unfiltered list is kept for the authorizer names and the
				// missing-authorization warning. The filtering below affects only the report rows
				// and totals.
				var allpresence = presence;
				//Filtrace
				presence = presence.Where(p => p.activity != null)
					.Where(p => p.to == null || p.from == null || p.to > p.from)
					.Where(p => p.activity.presencemode.ToBeProcessed()).ToList();
				// Rows are grouped by start date, or by end date when the start is missing. Each
				// day gets its earliest start, latest end, summed length, sorted distinct activity
				// names and meal ticket sum. The last lambda supplies an empty row for a date,
				// with null times and zero tickets.
				var dayrecords = presence.GroupBy(p => p.from != null ? p.from.Value.Date : p.to.Value.Date).OrderBy(op => op.Key)
					.addmissingdays(fta => fta.Key, DisplayDate, nexttom.AddDays(-1),
									fta => new { date = fta.Key,
												   from = fta.Min(d => d.from),
												   to = fta.Max(d => d.to),
												   length = (TimeSpan?)fta.Sum(d => d.getlength(DisplayDate)),
												   ActivityName = string.Join(", ", fta.Select(d => d.activity).Distinct().OrderBy(a => a.name).Select(a => a.name)),
												   Stravenky = fta.Sum(d => d.mealtickets.Value) },
									d => new { date = d, from = (DateTime?)null, to = (DateTime?)null, length = (TimeSpan?)null, ActivityName = (string)null, Stravenky = 0 });
				// The count of these shift records is the fund in days (FondDny), and their hours
				// sum is the fund in hours.
				var workdaysinmonth = ctx.computepersonshifts(this.DisplayDate, nexttom.AddDays(-1)).Where(ps => ps.persondutyid == personDuty.persondutyid).ToArray();

				rep.DataSources.Clear();
				rep.DataSources.Add(new ReportDataSource("DataSet1", dayrecords.Select(i => new { i.date, i.from, i.to, i.length, i.ActivityName, i.Stravenky }).ToList()));
				// Per-activity totals. DayHours converts hours into days only when the duty has
				// positive dayhours; for example, 12 hours with 8 dayhours gives 1.5, otherwise
				// the value is null.
				rep.DataSources.Add(new ReportDataSource("DataSet2", presence.GroupBy(i => i.activity.name)
					.Select(grouped => new { grouped, lengthsum = grouped.Sum(g => g.getlength(DisplayDate)) })
					.Select(a => new { ActivityName = a.grouped.Key, Length = a.lengthsum,
						DayHours = personDuty.dayhours > 0m ? (decimal)a.lengthsum.TotalHours / personDuty.dayhours.Value : (decimal?)null }).ToList()));
				// Only activities whose presence mode passes ToBeIncluded count toward the
				// balance, although all processed activities appear in the rows.
				TimeSpan hoursinpresence = presence.Where(f => f.activity.presencemode.ToBeIncluded()).Sum(f => f.getlength(DisplayDate));
				var monthstartminutes = pdmws?.monthstartminutes;
				// The balance change in minutes is worked hours minus fund hours, floored. For
				// example, 160.49 worked against 168 gives -7.51 h, which is -450.6 and floors to
				// -451.
				var diffs = (int)Math.Floor(((decimal)hoursinpresence.TotalHours - workdaysinmonth.Sum(s => s.hours)) * 60);
				// The balance before correction is the start balance plus this month's difference;
				// it is null when no start balance is stored.
				var startplusdiffs = monthstartminutes != null ? (int?)(monthstartminutes.Value + diffs) : (int?)null;
				var activitylengthmode = ctx.csbehereglobals.Single().activitylengthmode;

				// Anyone who authorized a presence of the person, excluding the person themself,
				// is listed under Autorizoval.
				var authorizerids = allpresence.SelectMany(i => i.authorizedby).Distinct().Where(a => a != personDuty.personid).ToList();
				var authorizerlist = from p in ctx.persons where authorizerids.Contains(p.personid) select new { firstname = p.firstname, lastname = p.lastname };
				// A null or empty first name becomes " " and then "" after TrimStart, so the name
				// is just the last name without a leading space.
				var authorizerNames = authorizerlist.AsEnumerable().Select(fl => (fl.firstname + " ").TrimStart() + fl.lastname).ToList();
				// KorekceSalda is the stored month-end balance minus the computed one. For
				// example, a start of 120 with diffs of -30 gives 90; with a stored end of 60 the
				// correction is -30.
				rep.SetParameters(
					new ReportParameter("OsCislo", personDuty.person.personalnr?.ToString()),
					new ReportParameter("Jmeno", personDuty.person.firstnamelastname),
					new ReportParameter("Tym", personDuty.person.team.name),
					new ReportParameter("Obdobi", $"{Csbehere.Properties.Labels.Obdobi}: {DisplayDate:d} - {nexttom.AddDays(-1):d}"),
					new ReportParameter("FondDny", workdaysinmonth.Length.ToString()),
					new ReportParameter("FondHodiny", FormatHoursAsHoursAndMinutes(workdaysinmonth.Sum(s => s.hours))),
					new ReportParameter("team_label", (string)Application.Current.FindResource("Label_team")),
					new ReportParameter("Stravenky", dayrecords.Sum(d => d.Stravenky).ToString()),
					new ReportParameter("ShowDays", (activitylengthmode == ActivityLengthMode.Days || activitylengthmode == ActivityLengthMode.Show_Both).ToString()),
					new ReportParameter("ShowHours", (activitylengthmode == ActivityLengthMode.Hours || activitylengthmode == ActivityLengthMode.Show_Both).ToString()),
					new ReportParameter("SaldoPredObdobim", monthstartminutes == null ? null : MinutesHMConverter.ToString(monthstartminutes.Value)),
					new ReportParameter("Rozdil", MinutesHMConverter.ToString(diffs)),
					new ReportParameter("SaldoPredKorekci", startplusdiffs == null ? null : MinutesHMConverter.ToString(startplusdiffs.Value)),
					new ReportParameter("KorekceSalda", pdmws == null || pdmws.monthendminutes == null || startplusdiffs == null ? null : MinutesHMConverter.ToString(pdmws.monthendminutes.Value - startplusdiffs.Value)),
					new ReportParameter("SaldoPoKorekci", pdmws == null || pdmws.monthendminutes == null ? null : MinutesHMConverter.ToString(pdmws.monthendminutes.Value)),
					new ReportParameter("Autorizoval", authorizerNames.Any() ? Csbehere.Properties.Labels.AutorizaceZmenPracovniDoby + " " + string.Join(", ", authorizerNames) : ""),
					new ReportParameter("SVykazPrace", Csbehere.Properties.Labels.VykazPrace),
					new ReportParameter("SOsobniCislo", Csbehere.Properties.Labels.OsobniCislo),
					new ReportParameter("SPracovnik", Csbehere.Properties.Labels.Pracovnik),
					new ReportParameter("SFondPracDobyDny", Csbehere.Properties.Labels.FondPracovniDobyDny),
					new ReportParameter("SFondPracDobyHodiny", Csbehere.Properties.Labels.FondPracovniDobyHodiny),
					new ReportParameter("SDatum", Csbehere.Properties.Labels.Datum),
					new ReportParameter("SCasOd", Csbehere.Properties.Labels.CasOd),
					new ReportParameter("SCasDo", Csbehere.Properties.Labels.CasDo),
					new ReportParameter("SDoba", Csbehere.Properties.Labels.Doba),
					new ReportParameter("SStravenky_Zkratka", Csbehere.Properties.Labels.Stravenky_Zkratka),
					new ReportParameter("SParametr", Csbehere.Properties.Labels.Parametr),
					new ReportParameter("SCinnost", Csbehere.Properties.Labels.Cinnost),
					new ReportParameter("SHodiny", Csbehere.Properties.Labels.Hours),
					new ReportParameter("SDny", Csbehere.Properties.Labels.Dny),
					new ReportParameter("SCelkem", Csbehere.Properties.Labels.Celkem),
					new ReportParameter("SStravenky", Csbehere.Properties.Labels.Stravenky_UC + ":"),
					new ReportParameter("SSaldoZMinuleho", Csbehere.Properties.Labels.SaldoZMinulehoMesice + ":"),
					new ReportParameter("SSaldoVMesici", Csbehere.Properties.Labels.RozdilSaldoVMesici + ":"),
					new ReportParameter("SKorekce", Csbehere.Properties.Labels.Korekce + ":"),
					new ReportParameter("SSaldoDoNasledujiciho", Csbehere.Properties.Labels.SaldoDoNasledujicihoMesice + ":"),
					new ReportParameter("SVedouci", Csbehere.Properties.Labels.Vedouci)
				);
				// Taken from the unfiltered presence, so rows dropped by the filters still trigger
				// the warning.
				authorizationsmissing = allpresence.Where(i => i.authorizationmissing).ToList();
			}
		}

		void ZobrazReport(ReportViewer rv)
		{
			List<onepresence> authorizationsmissing;
			// The command cannot run without a selected duty.
			SetupReportFor(rv.LocalReport, SelectedDuty.persondutyid, out authorizationsmissing);
			// The report is refreshed before the warning, so the viewer already shows the data
			// behind the message box.
			rv.RefreshReport();
			// Distinct time descriptions keep the list short when one presence is described
			// several times.
			if (authorizationsmissing.Any())
				MessageBox.Show(Csbehere.Properties.Labels.DataObsahujiNeautorizovanePrezence + Environment.NewLine +
					string.Join(", ", authorizationsmissing.Select(p => p.TimeDescription()).Distinct()),
					Csbehere.Properties.Labels.Pozor,
					MessageBoxButton.OK, MessageBoxImage.Warning);
		}

		ICommand _zobrazit;
		/// <summary>
		/// The command is created once and cached. It can execute only while a duty is selected,
		/// which guards the SelectedDuty dereference in ZobrazReport.
		/// </summary>
		public ICommand Zobrazit { get { return _zobrazit ?? (_zobrazit = new RelayCommand<ReportViewer>(ZobrazReport, rv => SelectedDuty != null)); } }

		public VykazPraceKumVM()
		{
			// The person is set before the month, so the month setter already reloads duties for
			// this person. The initial DateTime.MinValue is itself a month start, so assigning the
			// current month passes the check and runs the setter.
			SelectedPersonId = App.LoggedPersonId;
			DisplayDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
			SelectDutyIfSingle();
		}

		LocalReport CreateReport()
		{
			LocalReport rep = new LocalReport() { DisplayName = Csbehere.Properties.Labels.VykazPrace };
			// The definition is loaded from embedded resource bytes, and the same instance is
			// reused for every duty in the bulk loops.
			rep.LoadReportDefinition(new MemoryStream(Csbehere.Properties.Resources.VykazPraceKum));
			return rep;
		}

		bool SelectPersonDuties(CsbehereDbContext ctx, out IEnumerable<personduty> personduties)
		{
			// Passes the same half-open month window as Duties. A false result means the selection
			// was cancelled, and every bulk action then returns early.
			return SelectPersonsAndTestPresence.SelectPersonDuties(ctx, DisplayDate, DisplayDate.AddMonths(1), out personduties);
		}

		void MassPrint()
		{
			using (CsbehereDbContext ctx = new CsbehereDbContext())
			{
				IEnumerable<personduty> personduties;
				if (!SelectPersonDuties(ctx, out personduties))
					return;
				// The printer is chosen once, and every duty is printed with those settings.
				var printDialog = new System.Windows.Forms.PrintDialog() { UseEXDialog = true };
				if (printDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
					return;
				AppBusyManager.SetBusyState();
				var rep = CreateReport();

				foreach (var item in personduties)
				{
					List<onepresence> authorizationsmissing;
					SetupReportFor(rep, item.persondutyid, out authorizationsmissing);

					List<Stream> pagestreams = new List<Stream>();
					Warning[] warnings;
					// The image renderer asks for one stream per page, and the callback collects
					// them in page order.
					rep.Render("Image", @"<DeviceInfo>
                            <OutputFormat>EMF</OutputFormat>
                    </DeviceInfo>", (name, fileNameExtension, encoding, mimeType, willSeek) =>
						{
							var stream = new MemoryStream();
							pagestreams.Add(stream);
							return stream;
						}, out warnings);
					var metafiles = new Queue<Metafile>();
					// Each stream is rewound before being read as a Metafile, so the queue holds
					// the pages in order.
					foreach (var stream in pagestreams) { stream.Position = 0; metafiles.Enqueue(new Metafile(stream)); stream.Close(); }
					// A new PrintDocument per duty makes each report a separate print job named
					// after the person and duty.
					using var pd = new PrintDocument();
					pd.PrinterSettings = printDialog.PrinterSettings;
					pd.DocumentName = Csbehere.Properties.Labels.VykazPrace + " " + item.person.firstnamelastname + " - " + item.name;
					pd.PrintPage += (sender, ev) =>
					{
						using var metafile = metafiles.Dequeue();
						// Shifting by the hard margins places the page image at the physical sheet
						// corner instead of inside the printable area; white is filled first so
						// the metafile is drawn on an opaque page.
						System.Drawing.Rectangle adjustedRect = new System.Drawing.Rectangle(
							ev.PageBounds.Left - (int)ev.PageSettings.HardMarginX,
							ev.PageBounds.Top - (int)ev.PageSettings.HardMarginY,
							ev.PageBounds.Width,
							ev.PageBounds.Height);
						ev.Graphics.FillRectangle(System.Drawing.Brushes.White, adjustedRect);
						ev.Graphics.DrawImage(metafile, adjustedRect);
						// Printing continues while pages remain in the queue, one page per
						// PrintPage call.
						ev.HasMorePages = metafiles.Any();
					};
					pd.Print();
				}
			}
		}

		void MassEmail()
		{
			using (CsbehereDbContext ctx = new CsbehereDbContext())
			{
				IEnumerable<personduty> personduties;
				if (!SelectPersonDuties(ctx, out personduties))
					return;
				AppBusyManager.SetBusyState();
				var rep = CreateReport();
				// Exactly one SMTP settings row is expected. The stored password bytes are decoded
				// as UTF-16, and the single client is reused for every message.
				var smtpsetting = ctx.smtpsettings.Single();
				using var emailclient = new System.Net.Mail.SmtpClient
				{
					Host = smtpsetting.host,
					Port = smtpsetting.port,
					Credentials = new System.Net.NetworkCredential(smtpsetting.username, System.Text.Encoding.Unicode.GetString(smtpsetting.password)),
					EnableSsl = smtpsetting.usessl
				};
				foreach (var item in personduties)
				{
					List<onepresence> authorizationsmissing;
					SetupReportFor(rep, item.persondutyid, out authorizationsmissing);
					// Fonts are not embedded, which keeps the attachments smaller.
					var bytes = rep.Render("PDF", @"<DeviceInfo>
                            <EmbedFonts>None</EmbedFonts>
                    </DeviceInfo>");
					// Only addresses flagged vykazprace receive the report. A duty whose person
					// has no such address is still rendered but not sent.
					foreach (var email in item.person.personmails.Where(pm => pm.vykazprace))
					{
						using var message = new System.Net.Mail.MailMessage(
								new System.Net.Mail.MailAddress(smtpsetting.senderemail, smtpsetting.sendername),
								new System.Net.Mail.MailAddress(email.mail));
						message.Subject = Csbehere.Properties.Labels.VykazPrace;
						message.Body = Csbehere.Properties.Labels.VykazPrace;
						// Each message gets its own MemoryStream over the shared byte array,
						// because disposing the message also disposes its attachment streams.
						message.Attachments.Add(new System.Net.Mail.Attachment(new System.IO.MemoryStream(bytes), "VykazPrace.pdf", "application/pdf"));
						emailclient.Send(message);
					}
				}
			}
		}

		void MassPDF()
		{
			using (CsbehereDbContext ctx = new CsbehereDbContext())
			{
				IEnumerable<personduty> personduties;
				if (!SelectPersonDuties(ctx, out personduties))
					return;
				CommonOpenFileDialog dialog = new CommonOpenFileDialog { IsFolderPicker = true };
				if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
					return;
				AppBusyManager.SetBusyState();
				var rep = CreateReport();
				foreach (var item in personduties)
				{
					List<onepresence> authorizationsmissing;
					SetupReportFor(rep, item.persondutyid, out authorizationsmissing);
					var bytes = rep.Render("PDF", @"<DeviceInfo>
                            <EmbedFonts>None</EmbedFonts>
                    </DeviceInfo>");
					// The duty id in the name keeps two same-named duties of one person from
					// overwriting each other, and invalid file name characters are replaced with
					// "-".
					File.WriteAllBytes(Path.Combine(dialog.FileName, FileNameUtils.ReplaceInvalidFileNameChars(string.Format("Vykaz_{0}_{1}_{2}.pdf", item.person.lastnamefirstname, item.name, item.persondutyid), "-")), bytes);
				}
			}
		}

		public IEnumerable<ButtonData> ContextButtons
		{
			get {
				// A new array and new commands are built on every read of this property.
				return new[] {
				new ButtonData { Command = new RelayCommand(MassPrint), Label = Csbehere.Properties.Labels.HromadnyTisk, Drawing = (System.Windows.Media.Drawing)Application.Current.FindResource("_085_printerDrawingGroup") },
				new ButtonData { Command = new RelayCommand(MassEmail), Label = Csbehere.Properties.Labels.HromadnyEmail, Drawing = (System.Windows.Media.Drawing)Application.Current.FindResource("_070_envelopDrawingGroup") },
				new ButtonData { Command = new RelayCommand(MassPDF), Label = Csbehere.Properties.Labels.HromadnePDF, Drawing = (System.Windows.Media.Drawing)Application.Current.FindResource("_480_file_pdfDrawingGroup") }
			};
			}
		}
	}
}

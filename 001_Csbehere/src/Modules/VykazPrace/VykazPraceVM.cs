/*
 * View model for the monthly work-report screen. It holds a person, a month and one of that
 * person's duties, and fills a report template with that duty's presence rows, balance figures and
 * captions. Changing the person or the month clears the cached duty list, which the Duties getter
 * reloads from the database on the next read; the selected duty is then chosen again by the
 * single-duty rule or by matching id. SetupReportFor is the shared core. The on-screen view, bulk
 * printing, bulk e-mail and bulk PDF export each call it once per duty on a LocalReport and then
 * render the result.
 */
using Lantavex.Base;
using Lantavex.UI.Generic;
using Microsoft.Reporting.WinForms;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.IO;
using System.Net;
using System.Net.Mail;
using Lantavex.UI.Desktop;
using CSBeHereEFModel;
using Csbehere.Utils;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using MilaLio;
using MilaLio.Modules.Presence;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Drawing.Brushes;

namespace Csbehere.Modules.VykazPrace
{
    class VykazPraceVM : VMBase, IHasContextButtons
    {
        private int? _selectedPersonId;
        private DateTime _displaydate;
        /// <summary>
        /// Cache of the selected person's duties that overlap DisplayDate's month. Null means
        /// stale, and the Duties getter refills it on the next read.
        /// </summary>
        private List<personduty> _duties;
        private personduty _selectedDuty;

        public string TabTitle
        {
            get { return Properties.Labels.VykazPrace; }
        }

        /// <summary>
        /// Picks a duty only when the list holds exactly one, so a person with one duty is ready to
        /// report at once. With none, several, or no person chosen, it clears the selection and the
        /// user must pick.
        /// </summary>
        private void SelectDutyIfSingle()
        {
            if (Duties != null && Duties.Count() == 1)
                SelectedDuty = Duties.Single();
            else
                SelectedDuty = null;
        }
        public int? SelectedPersonId
        {
            get { return _selectedPersonId; }
            set
            {
                // SetProperty returns true only on a real change, so choosing the same person
                // again keeps the cached duties and the current selection.
                if (SetProperty(ref _selectedPersonId, value, "SelectedPersonId"))
                {
                    // Clearing the cache before SelectDutyIfSingle makes that call read Duties,
                    // which queries the new person's duties.
                    _duties = null;
                    SelectDutyIfSingle();
                    RaisePropertyChanged("SelectedPersonId");
                    RaisePropertyChanged("Duties");
                }
            }
        }

        public DateTime DisplayDate
        {
            get { return _displaydate; }
            set
            {
                // Only midnight on the first of a month is accepted. The 15th, or the 1st at
                // 08:00, differs from the rebuilt value and throws, because the month range in
                // Duties and SetupReportFor starts exactly here.
                if (new DateTime(value.Year, value.Month, 1) != value)
                    throw new InvalidOperationException("First day of month expected");
                if (_displaydate != value)
                {
                    _displaydate = value;
                    // The old selection is read before the cache is cleared. The reloaded list
                    // holds new objects, so the duty is found again by persondutyid and that new
                    // instance is selected. A duty that no longer overlaps the new month falls
                    // back to the single-duty rule.
                    var oldduty = SelectedDuty;
                    _duties = null;
                    if(oldduty==null || Duties.SingleOrDefault(d=>d.persondutyid==oldduty.persondutyid)==null)
                        SelectDutyIfSingle();
                    else
                        SelectedDuty= Duties.Single(d => d.persondutyid == oldduty.persondutyid);
                    RaisePropertyChanged("Duties");
                }
            }
        }

        public List<personduty> Duties
        {
            get
            {
                if (_duties == null)
                {
                    // With no person chosen, the cache stays null and the getter returns null, so
                    // callers must allow a null list.
                    if (SelectedPersonId != null)
                    {
                        var enddate = DisplayDate.AddMonths(1);

                        using (var d = new CsbehereDbContext())
                        {
                            // Overlap test against the half-open month. A duty counts when it
                            // starts before the first of next month and ends on or after the first
                            // of this one, or has no end. A duty ending on the 3rd is included;
                            // one ending the day before the month is not. Person and team are
                            // loaded eagerly so they can be read after the context is disposed.
                            _duties = d.personduties.Where(pd => pd.personid == SelectedPersonId && pd.fromdate < enddate && (pd.todate == null || pd.todate >= DisplayDate))
                                .Include(pd => pd.person)
                                .Include(pd => pd.person.team)
                                .ToList();
                        }
                    }

                }
                return _duties;

            }
        }

        public personduty SelectedDuty
        {
            get { return _selectedDuty; }
            // Compares references, so a reloaded object for the same duty still counts as a change
            // and notifies the view.
            set { if (value!=_selectedDuty) { _selectedDuty = value; RaisePropertyChanged("SelectedDuty"); } }
        }


        /// <summary>
        /// Formátuje čas v hodinách do formátu hodiny:minuty
        /// </summary>
        /// <param name="hours"></param>
        /// <returns></returns>
        static private string FormatHoursAsHoursAndMinutes(decimal hours)
        {
            // Hours become whole minutes by truncation before splitting. 7.5 gives 450 minutes and
            // "07:30", while 1.999 gives 119 minutes and "01:59".
            var m = (int)(hours * 60);
            return String.Format("{0:00}:{1:00}", m / 60, m % 60);
        }

        /// <summary>
        /// Připraví LocalReport pro zobrazení nebo tisk docházky pro danou pracovní činnost za aktuální nastavený měsíc
        /// </summary>
        /// <param name="rep"></param>
        /// <param name="personDutyid"></param>
        void SetupReportFor(LocalReport rep, int personDutyid, out List<Utils.onepresence> authorizationsmissing)
        {
            // enddate is the first of the next month and is an exclusive bound. The inclusive last
            // day is enddate.AddDays(-1) wherever a closed range is needed.
            var enddate = DisplayDate.AddMonths(1);
            using (var d = new CsbehereDbContext())
            {
                var personDuty = d.personduties.Single(pd => pd.persondutyid == personDutyid);

                // Month balance row for this duty and month. When it is missing, the opening,
                // corrected and closing balances come out as null parameters.
                var monthworksum = personDuty.persondutymonthworksums.SingleOrDefault(pdmws => pdmws.month == DisplayDate);

                // Presence is computed for the whole person over the month, then narrowed to this
                // duty. No match gives an empty set of entries.
                var presence = MilaLio.Utils.PresenceUtils.computecombinedpresence_all(new MilaLio.PresenceComputer(d, DisplayDate, enddate, new[] { personDuty.personid }))
                    .SingleOrDefault(p => p.persondutyid == personDuty.persondutyid);

                IEnumerable<onepresence> op;
                if (presence != null)
                {
                    // Meal tickets are filled into the entries in place before they are copied to
                    // a list, since the rows below read mealtickets.Value.
                    mealticketcomputations.fillmealtickes(presence.presence, personDuty.mealticketafterhours);
                    op = presence.presence.ToList(); 
                }
                else
                    op = Enumerable.Empty<onepresence>();

                // Entries without an activity are dropped, as are those whose start and end are
                // both set with the end not after the start. An entry missing either time is kept.
                var ftaa = op
                    .Where(p => p.activity != null)
                    .Where(p => !p.to.HasValue || !p.from.HasValue || p.to.Value > p.from.Value)
                    .OrderBy(p => p.from);

                // One row per calendar day from the first to the last day of the month. Days with
                // no entry get an empty row, so the report has no gaps. An
                // entry with no start time counts to the day of its end.
                var ftaafromatts = MilaLio.Utils.PresenceUtils.addmissingdays<onepresence, datefromtoandactivity>(
                    ftaa,
                    fta => (fta.from ?? fta.to).Value.Date,
                    DisplayDate,
                    enddate.AddDays(-1),
                    fta => new datefromtoandactivity()
                    {
                        date = (fta.from ?? fta.to).Value.Date,
                        from = fta.from,
                        to = fta.to,
                        activity = fta.activity,
                        length = fta.getlength(DisplayDate),
                        descr = fta.name,
                        mealtickets = fta.mealtickets.Value
                    },
                    day => new datefromtoandactivity() { date = day.Date });

                // Scheduled shifts over the closed month range for this duty. Their count and hour
                // sum give the working-time fund, and that sum is the target the balance is
                // measured against.
                var shifts = d.computepersonshifts(DisplayDate, enddate.AddDays(-1))
                    .Where(ps => ps.persondutyid == personDuty.persondutyid)
                    .ToArray();

                // The bulk actions reuse the same LocalReport for many duties, so old data sources
                // are cleared before this duty's rows are added.
                rep.DataSources.Clear();
                // The tuple column order must match the DataSet1 fields the report template
                // expects. Reported length and day count are filled only for entries marked
                // tobereported. The last text column appends the description in parentheses when
                // there is one.
                rep.DataSources.Add(new ReportDataSource("DataSet1", ftaafromatts
                    .Select(i => new bk<DateTime, DateTime?, DateTime?, string, TimeSpan?, TimeSpan?, decimal?, bool, string, int>(
                            i.date, 
                            i.from, 
                            i.to, 
                            i.activity?.name,
                            i.length,
                            i.tobereported ? i.length : null as TimeSpan?,
                            i.tobereported ? i.daycount(personDuty.dayhours) : (decimal?)null,
                            i.tobereported,
                            i.activity?.name + (i.descr == null ? "" : $" ({i.descr})"),
                            i.mealtickets
                        ))
                    .ToList()));

                // Sum of the lengths of entries marked tobeincluded; this is the worked side of
                // the monthly difference.
                var totalhoursreportedorabsent = ftaafromatts
                    .Where(i => i.tobeincluded)
                    .Sum(i => i.length.Value);

                // Balances are in minutes. The difference rounds down: 160.5 h worked against 168
                // h of shifts gives -450, while 167.99 h against 168 h gives -0.6, floored to -1.
                // A missing opening balance makes the closing balance null by lifted int?
                // arithmetic.
                var prevsaldo = monthworksum?.monthstartminutes;
                var rozdil = (int)Math.Floor(((decimal)totalhoursreportedorabsent.TotalHours - shifts.Sum(s => s.hours)) * 60);
                int? koncovysaldo = prevsaldo + rozdil;

                // A single global row decides whether the report shows day counts, hour lengths or
                // both. Show_Both turns on both ShowDays and ShowHours.
                var activitylengthmode = d.csbehereglobals.Single().activitylengthmode;

                // Authorizers are gathered from every entry and made distinct. The person
                // themselves is left out, so self-approval is not listed.
                var authorizerids = op.SelectMany(i => i.authorizedby).Distinct().Where(a => a != personDuty.personid).ToList();
                // Names are built on the client after AsEnumerable. The trailing space is trimmed
                // away when the first name is empty or null, so a lone last name prints without a
                // leading space.
                var authorizers = d.persons.Where(p => authorizerids.Contains(p.personid))
                    .Select(p => new { p.firstname, p.lastname })
                    .AsEnumerable()
                    .Select(fl => (fl.firstname + " ").TrimStart() + fl.lastname)
                    .ToList();

                // Parameter names must match those in the report definition. KorekceSalda is the
                // stored month-end balance minus the computed one, and it is null when either is
                // missing. The S-prefixed values pass localized captions to the template.
                rep.SetParameters(
                    new ReportParameter("OsCislo",personDuty.person.personalnr?.ToString()),
                    new ReportParameter("Jmeno",personDuty.person.firstnamelastname),
                    new ReportParameter("Tym",personDuty.person.team.name),
                    new ReportParameter("Obdobi", $"{Properties.Labels.Obdobi}: {string.Format("{0:d} - {1:d}", DisplayDate, enddate.AddDays(-1))}"),
                    new ReportParameter("FondDny",shifts.Length.ToString()),
                    new ReportParameter("FondHodiny",FormatHoursAsHoursAndMinutes(shifts.Sum(s=>s.hours))),
                    new ReportParameter("team_label", (string)Application.Current.FindResource("Label_team")),
                    new ReportParameter("Stravenky", ftaafromatts.Sum(i => i.mealtickets).ToString()),
                    new ReportParameter("ShowDays",( activitylengthmode == ActivityLengthMode.Days || activitylengthmode == ActivityLengthMode.Show_Both).ToString()),
                    new ReportParameter("ShowHours",( activitylengthmode == ActivityLengthMode.Hours ||  activitylengthmode == ActivityLengthMode.Show_Both).ToString()),
                    new ReportParameter("SaldoPredObdobim", prevsaldo == null ? null : Utils.Converters.MinutesHMConverter.ToString(prevsaldo.Value)),
                    new ReportParameter("Rozdil", Utils.Converters.MinutesHMConverter.ToString(rozdil)),
                    new ReportParameter("SaldoPredKorekci", koncovysaldo == null ? null : Utils.Converters.MinutesHMConverter.ToString(koncovysaldo.Value)),
                    new ReportParameter("KorekceSalda", monthworksum == null || koncovysaldo==null  || monthworksum.monthendminutes == null ? null : Utils.Converters.MinutesHMConverter.ToString(monthworksum.monthendminutes.Value - koncovysaldo.Value)),
                    new ReportParameter("SaldoPoKorekci", monthworksum == null || monthworksum.monthendminutes == null ? null : Utils.Converters.MinutesHMConverter.ToString(monthworksum.monthendminutes.Value)),

                    new ReportParameter("Autorizoval",authorizers.Any() ? Properties.Labels.AutorizaceZmenPracovniDoby+Environment.NewLine+ String.Join(Environment.NewLine, authorizers) : ""),

                    new ReportParameter("SVykazPrace",Properties.Labels.VykazPrace),
                    new ReportParameter("SOsobniCislo", Properties.Labels.OsobniCislo),
                    new ReportParameter("SPracovnik", Properties.Labels.Pracovnik),
                    new ReportParameter("SFondPracDobyDny", Properties.Labels.FondPracovniDobyDny),
                    new ReportParameter("SFondPracDobyHodiny", Properties.Labels.FondPracovniDobyHodiny),
                    new ReportParameter("SDatum", Properties.Labels.Datum),
                    new ReportParameter("SCasOd", Properties.Labels.CasOd),
                    new ReportParameter("SCasDo", Properties.Labels.CasDo),
                    new ReportParameter("SDoba", Properties.Labels.Doba),
                    new ReportParameter("SCelkem", Properties.Labels.Celkem),
                    new ReportParameter("SStravenky_Zkratka", Properties.Labels.Stravenky_Zkratka),
                    new ReportParameter("SParametr", Properties.Labels.Parametr),
                    new ReportParameter("SCinnost", Properties.Labels.Cinnost),
                    new ReportParameter("SHodiny", Properties.Labels.Hours),
                    new ReportParameter("SDny", Properties.Labels.Dny),
                    new ReportParameter("SStravenky", $"{Properties.Labels.Stravenky_UC}:"),
                    new ReportParameter("SSaldoZMinuleho", $"{Properties.Labels.SaldoZMinulehoMesice}:"),
                    new ReportParameter("SSaldoVMesici", $"{Properties.Labels.RozdilSaldoVMesici}:"),
                    new ReportParameter("SKorekce", $"{Properties.Labels.Korekce}:"),
                    new ReportParameter("SSaldoDoNasledujiciho", $"{Properties.Labels.SaldoDoNasledujicihoMesice}:"),
                    new ReportParameter("SVedouci", Properties.Labels.Vedouci)


                );
                // Entries still lacking authorization are handed back to the caller; the on-screen
                // view warns about them.
                authorizationsmissing = op.Where(i => i.authorizationmissing).ToList();
            }
        }

        void ZobrazReport(ReportViewer rv)
        {
            // Needs a selected duty; the command cannot run while the person has several duties
            // and none has been picked.
            SetupReportFor(rv.LocalReport, SelectedDuty.persondutyid, out var authorizationsmissing);
            // Refresh after setup so the viewer renders the new data source and parameters.
            rv.RefreshReport();
            // The warning comes after the report is shown and lists each distinct time description
            // once.
            if (authorizationsmissing.Any())
                MessageBox.Show(
                    Properties.Labels.DataObsahujiNeautorizovanePrezence + Environment.NewLine +
                        String.Join(", ", authorizationsmissing.Select(p => p.TimeDescription()).Distinct()),
                    Properties.Labels.Pozor,
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
        }

        ICommand _zobrazit;
        public ICommand Zobrazit
        {
            get
            {
                // Created once and cached, so the view binds to a single command instance.
                if (_zobrazit == null)
                    _zobrazit = new RelayCommand<ReportViewer>(ZobrazReport, rv => SelectedDuty != null);
                return _zobrazit;
            }
        }

        public VykazPraceVM()
        {
            // Order matters. Setting the person first loads duties while DisplayDate is still at
            // its default; setting the current month then clears that cache and reloads the duties
            // for the month.
            SelectedPersonId = App.LoggedPersonId;
            DisplayDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
            // Applies the single-duty rule once more, against the final month's list.
            SelectDutyIfSingle();
        }

        /// <summary>
        /// The dialog receives the same half-open month range as Duties. Each bulk action stops
        /// when this returns false.
        /// </summary>
        bool SelectPersonDuties(CsbehereDbContext ctx, out IEnumerable<personduty> personduties)
            => Dialogs.SelectPersonsAndTestPresence.SelectPersonDuties(ctx, DisplayDate, DisplayDate.AddMonths(1), out personduties);

        LocalReport CreateReport()
        {
            // The report definition is read from an embedded resource. The bulk actions reuse one
            // instance for all selected duties.
            var rep = new LocalReport();
            rep.DisplayName = Properties.Labels.VykazPrace;
            rep.LoadReportDefinition(new MemoryStream(Properties.Resources.VykazPrace));
            return rep;
        }
        void MassPrint()
        {
            using (var ctx = new CsbehereDbContext())
            {
                // Duties are chosen before the printer dialog, and the busy state is set only
                // after both choices succeed.
                if (!SelectPersonDuties(ctx, out var personduties))
                    return;

                var pd = new PrintDialog() { UseEXDialog = true };
                if (pd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                AppBusyManager.SetBusyState();

                var rep = CreateReport();
                foreach (var pds in personduties)
                {
                    SetupReportFor(rep, pds.persondutyid, out var authorizationsmissing);

                    var pagestreams = new List<Stream>();
                    // EMF rendering calls the callback once per page, so each stream in pagestreams
                    // is one page in order.
                    rep.Render("Image", @"<DeviceInfo>
                            <OutputFormat>EMF</OutputFormat>
                    </DeviceInfo>", (name, fileNameExtension, encoding, mimeType, willSeek) =>
                    {
                        var stream = new MemoryStream();
                        pagestreams.Add(stream);
                        return stream;
                    }, out var warnings);
                    // Each page stream is rewound and turned into a Metafile, and the metafiles
                    // are kept in page order in a queue.
                    var metafiles = new Queue<Metafile>();
                    foreach (var stream in pagestreams)
                    {
                        stream.Position = 0;
                        metafiles.Enqueue(new Metafile(stream));
                        stream.Close();
                    }
                    // One print job per duty, named after the person and the duty so jobs can be
                    // told apart in the printer queue.
                    using var printdoc = new PrintDocument();
                    printdoc.PrinterSettings = pd.PrinterSettings;
                    printdoc.DocumentName = Properties.Labels.VykazPrace + " " + pds.person.firstnamelastname + " - " + pds.name;
                    printdoc.PrintPage += (sender, ev) =>
                    {
                        // Each PrintPage call takes the next page off the queue and disposes it
                        // once drawn. Printing continues while pages remain.
                        using var mf = metafiles.Dequeue();
                        // Shifting by the hard margins moves the drawing origin from the printable
                        // area to the paper corner, so the rendered page, which carries its own
                        // margins, lands at full-page size. The white fill covers the page before
                        // drawing.
                        var destRect = new Rectangle(
                            ev.PageBounds.Left - (int)ev.PageSettings.HardMarginX,
                            ev.PageBounds.Top - (int)ev.PageSettings.HardMarginY,
                            ev.PageBounds.Width,
                            ev.PageBounds.Height);
                        ev.Graphics.FillRectangle(Brushes.White, destRect);
                        ev.Graphics.DrawImage(mf, destRect);
                        ev.HasMorePages = metafiles.Any();
                    };
                    printdoc.Print();
                }
            }
        }
        void MassEmail()
        {
            using (var ctx = new CsbehereDbContext())
            {
                if (!SelectPersonDuties(ctx, out var personduties))
                    return;

                AppBusyManager.SetBusyState();

                var rep = CreateReport();

                // SMTP settings come from a single row, and the stored password bytes are decoded
                // as UTF-16 text. One client is reused for every message.
                var ss = ctx.smtpsettings.Single();
                using SmtpClient client = new SmtpClient()
                {
                    Host = ss.host,
                    Port = ss.port,
                    Credentials = new NetworkCredential(ss.username, Encoding.Unicode.GetString(ss.password)),
                    EnableSsl = ss.usessl

                };

                foreach (var pds in personduties)
                {
                    SetupReportFor(rep, pds.persondutyid, out var authorizationsmissing);

                    // Rendered once per duty with fonts not embedded, and the same bytes go to
                    // every recipient of that duty.
                    var pdfbytes = rep.Render("PDF", @"<DeviceInfo>
                            <EmbedFonts>None</EmbedFonts>
                    </DeviceInfo>");

                    // Only addresses flagged vykazprace get the report, and a person with none is
                    // skipped without notice. Each recipient gets a separate message.
                    foreach (var pm in pds.person.personmails.Where(pm => pm.vykazprace))
                    {
                        using MailMessage mail = new MailMessage(new MailAddress(ss.senderemail, ss.sendername), new MailAddress(pm.mail));
                        mail.Subject = Properties.Labels.VykazPrace;
                        mail.Body = Properties.Labels.VykazPrace;
                        // A new stream over the same bytes is made for each message, since the
                        // attachment is disposed with its message.
                        mail.Attachments.Add(new Attachment(new MemoryStream(pdfbytes), "VykazPrace.pdf", "application/pdf"));
                        client.Send(mail);
                    }
                }
            }
        }

        void MassPDF()
        {
            using (var ctx = new CsbehereDbContext())
            {
                if (!SelectPersonDuties(ctx, out var personduties))
                    return;

                // Folder picker; the chosen folder path is read from FileName.
                var fd = new CommonOpenFileDialog() { IsFolderPicker = true };
                if (fd.ShowDialog() != CommonFileDialogResult.Ok)
                    return;

                AppBusyManager.SetBusyState();

                var rep = CreateReport();

                foreach (var pds in personduties)
                {
                    SetupReportFor(rep, pds.persondutyid, out var authorizationsmissing);

                    var pdfbytes = rep.Render("PDF", @"<DeviceInfo>
                            <EmbedFonts>None</EmbedFonts>
                    </DeviceInfo>");

                    // The duty id keeps file names unique when a person has two duties with the
                    // same name, and characters invalid in file names are replaced by "-". An
                    // existing file with the same name is overwritten.
                    File.WriteAllBytes(Path.Combine(fd.FileName, FileNameUtils.ReplaceInvalidFileNameChars($"Vykaz_{pds.person.lastnamefirstname}_{pds.name}_{pds.persondutyid}.pdf", "-")), pdfbytes);

                }
            }
        }
        public IEnumerable<ButtonData> ContextButtons
        {
            get
            {
                // A new array and new commands are built on every read.
                return new ButtonData[]
                {
                    new ButtonData{ Command=new RelayCommand(MassPrint),Label=Properties.Labels.HromadnyTisk, Drawing=(Drawing)Application.Current.FindResource("_085_printerDrawingGroup")},
                    new ButtonData{ Command=new RelayCommand(MassEmail),Label=Properties.Labels.HromadnyEmail, Drawing=(Drawing)Application.Current.FindResource("_070_envelopDrawingGroup")},
                    new ButtonData{ Command=new RelayCommand(MassPDF),Label=Properties.Labels.HromadnePDF, Drawing=(Drawing)Application.Current.FindResource("_480_file_pdfDrawingGroup")}
                };
            }
        }
    }
}

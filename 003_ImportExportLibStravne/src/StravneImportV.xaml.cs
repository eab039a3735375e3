/*
 * Lets the user pick a meal-system DBF file and run one of two imports, the classic one or the
 * Stravne5 one, then shows the outcome as text. The view creates its own view model, and its
 * buttons only forward to it: Browse sets DBFFile and Import calls StravneImportVM.Import. Import
 * builds the context of the chosen path from the view model's current settings, runs it, and
 * writes either the result or the innermost error message to Log. Teams and the six card columns
 * are set up once, when the view model is created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Csbehere.Modules;
using CSBeHereEFModel;
using Lantavex.Base;
using Lantavex.UI.Desktop;
using Microsoft.Win32;

namespace ImportExportLib.Stravne
{
    class StravneImportModuleInfo : ModuleInfoAttribute
    {
        public StravneImportModuleInfo() : base("StravneImport", TreePositions.BazovaData.Prostredi, "Import ze Stravného", AccessLevelNames.Simple) { }
    }

    /// <summary>
    /// Imports people and their cards from the meal system's DBF file.
    /// </summary>
    [StravneImportModuleInfo]
    public partial class StravneImportV : UserControl
    {
        public StravneImportV()
        {
            InitializeComponent();
            // Both click handlers cast DataContext to StravneImportVM, so any other DataContext
            // makes them throw InvalidCastException.
            DataContext = new StravneImportVM();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "DBF|*.dbf" };
            // ShowDialog returns a nullable bool, so a cancelled or closed dialog keeps the path
            // that was chosen before.
            if (dialog.ShowDialog() == true)
                ((StravneImportVM)DataContext).DBFFile = dialog.FileName;
        }

        private void Import_Click(object sender, RoutedEventArgs e) => ((StravneImportVM)DataContext).Import();
    }

    public class StravneImportVM : VMBase
    {
        /// <summary>
        /// A column of the DBF file that may hold a card, with the chip format to read it as; a
        /// null Format leaves it to the import.
        /// </summary>
        public class CardColumn
        {
            public string Column { get; set; }
            public ChipImportFormat? Format { get; set; }
        }

        private string dbfFile, log;
        private bool isStravne5;

        public StravneImportVM()
        {
            // The context is disposed right after loading, so the teams are detached and stay the
            // same while the view model lives.
            using (var ctx = new CsbehereDbContext())
                Teams = ctx.teams.OrderBy(t => t.name).ToList();
            // The first team by name is the default for both choices; with no teams both are null.
            DefaultTeam = DiscardedTeam = Teams.FirstOrDefault();
            // Import reads this list by index: 0 to 2 become ChipImportFormat1 to 3, and 3 to 5
            // become ChipImportFormat1_D to 3_D. For example, Formats[4], "KARTA2_D", feeds
            // ChipImportFormat2_D.
            Formats = new[] { "KARTA", "KARTA2", "KARTA3", "KARTA_D", "KARTA2_D", "KARTA3_D" }.Select(c => new CardColumn { Column = c }).ToList();
            Formats[0].Format = ChipImportFormat.EMDecimal;
        }

        public string TabTitle => "Import ze Stravného";
        public string DBFFile { get => dbfFile; set => SetProperty(ref dbfFile, value); }
        /// <summary>
        /// Raising the change of IsStravne as well keeps the bindings of the inverse flag in step,
        /// whichever of the two is set.
        /// </summary>
        public bool IsStravne5 { get => isStravne5; set { SetProperty(ref isStravne5, value); RaisePropertyChanged(nameof(IsStravne)); } }
        public bool IsStravne { get => !IsStravne5; set => IsStravne5 = !value; }
        public List<team> Teams { get; }
        public team DefaultTeam { get; set; }
        public team DiscardedTeam { get; set; }
        public bool DoImportKeys { get; set; } = true;
        public List<CardColumn> Formats { get; }
        /// <summary>
        /// The null entry comes first, so a list bound to this can clear a column's format.
        /// </summary>
        public IEnumerable<object> FormatChoices { get; } = new object[] { null }.Concat(Enum.GetValues(typeof(ChipImportFormat)).Cast<object>()).ToList();
        public string Log { get => log; private set => SetProperty(ref log, value); }

        /// <summary>
        /// Runs the chosen import with its mapping dialogs and shows its log.
        /// </summary>
        public void Import()
        {
            try
            {
                Import.ImportLog result;
                // The classic path reads only the first column, with a null format falling back to
                // EMDecimal, and ignores DiscardedTeam. The Stravne5 path passes all six formats
                // as they are, nulls included, and disposes its importer after the run.
                if (!IsStravne5)
                    result = StravneImport.ImportPeople(new StravneCtx { DBFFile = DBFFile, KeyTechId = Formats[0].Format ?? ChipImportFormat.EMDecimal, DefaultTeam = DefaultTeam, DoImportKeys = DoImportKeys }, true);
                else
                    using (var import = new Stravne5Import(new Stravne5Ctx
                    {
                        DBFFile = DBFFile, DefaultTeam = DefaultTeam, DiscardedTeam = DiscardedTeam,
                        ChipImportFormat1 = Formats[0].Format, ChipImportFormat2 = Formats[1].Format, ChipImportFormat3 = Formats[2].Format,
                        ChipImportFormat1_D = Formats[3].Format, ChipImportFormat2_D = Formats[4].Format, ChipImportFormat3_D = Formats[5].Format
                    }))
                        result = import.ImportPeople(true);
                // A null result is shown as a cancelled import rather than as an empty log.
                Log = result == null ? "Import byl zrušen." : result.ToString();
            }
            catch (Exception e)
            {
                // GetBaseException reports the innermost message, so a failure wrapped in outer
                // exceptions still shows its cause.
                Log = "Import se nezdařil: " + e.GetBaseException().Message;
            }
        }
    }
}

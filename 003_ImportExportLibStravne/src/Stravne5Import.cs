/*
 * Imports people from a DBF table into the database and stamps each imported row with an import
 * time, so later runs skip that row. The constructor loads the whole DBF file into a memory buffer
 * through DbfTransaction. ImportPeople then drains ImportProc, which turns each unstamped row into
 * a StravnePerson via RecordToPerson and writes the stamp into the buffer. Team names and person
 * groups are mapped through dialogs, or automatically for team names when not interactive, and
 * team ids come from database aliases. After Import.ImportPeopleSequentially runs, the buffer is
 * written back to the file, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CSBeHereEFModel;
using SocialExplorer.IO.FastDBF;

namespace ImportExportLib.Stravne
{
    public class Stravne5Import : IDisposable
    {
        /// <summary>
        /// Holds the in-memory copy of the DBF file for the life of this object; it is opened in
        /// the constructor and written back only by the Commit in ImportPeople.
        /// </summary>
        private readonly DbfTransaction transaction;
        /// <summary>
        /// Supplies the DBF path, the six card formats, the default team and the team for discarded
        /// rows.
        /// </summary>
        private readonly Stravne5Ctx stravnectx;
        private class StravnePerson : Import.IPerson
        {
            public string ID { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public Import.keyinfo[] Keys { get; set; }
            public string Group { get; set; }
            public int TeamId { get; set; }
            public bool ForceTeam { get; set; }
            public bool UpdateOnly { get; set; }
            /// <summary>
            /// Raw text of card cells whose key conversion threw; these cards are left out of Keys
            /// and reported in the import log.
            /// </summary>
            public string[] BrokenKeys;
            public string TeamName { get; set; }
            /// <summary>
            /// True when the VYRAZEN cell is exactly "T"; such people get the discarded team with
            /// ForceTeam and UpdateOnly set.
            /// </summary>
            public bool Discarded { get; set; }
        }
        
        /// <summary>
        /// Copies one row into a new person and reads up to six card columns, each paired with its
        /// own format, where a null format skips that column. Values are copied out as trimmed
        /// strings, so the reused record buffer can be overwritten afterwards.
        /// </summary>
        private static StravnePerson RecordToPerson(DbfRecord record, ChipImportFormat? chipformat1, ChipImportFormat? chipformat2, ChipImportFormat? chipformat3,
            ChipImportFormat? chipformat_d, ChipImportFormat? chipformat2_d, ChipImportFormat? chipformat3_d)
        {
            List<Import.keyinfo> keys = new List<Import.keyinfo>();
            List<string> brokenkeys = new List<string>();

            void ProcessCard(string karta_raw, ChipImportFormat? chipformat)
            {
                // A blank cell or a column with no format adds nothing, neither a key nor a broken
                // entry.
                if (chipformat != null && !string.IsNullOrWhiteSpace(karta_raw))
                {
                    try
                    {
                        string karta = karta_raw.Trim();
                        keys.Add(new Import.keyinfo(Import.GetKeyTechId(chipformat.Value), Import.GetKeyBytes(karta, chipformat.Value), karta));
                    }
                    catch
                    {
                        // The untrimmed raw value is kept, so the log shows the cell as stored.
                        brokenkeys.Add(karta_raw);
                    }
                }
            }
            ProcessCard(record["KARTA"], chipformat1);
            ProcessCard(record["KARTA2"], chipformat2);
            ProcessCard(record["KARTA3"], chipformat3);
            ProcessCard(record["KARTA_D"], chipformat_d);
            ProcessCard(record["KARTA2_D"], chipformat2_d);
            ProcessCard(record["KARTA3_D"], chipformat3_d);

            return new StravnePerson()
            {
                FirstName = record["JMENO"].Trim(),
                LastName = record["PRIJMENI"].Trim(),
                ID = record["ID_C"].Trim(),
                Group = record["TRIDA"].Trim(),
                BrokenKeys = brokenkeys.ToArray(),
                Keys = keys.ToArray(),
                TeamName = record["KAT_VRA"].Trim(),
                Discarded = record["VYRAZEN"] == "T",
            };
        }

        /// <summary>
        /// Lets rows be read and updated in a memory copy of the file, so the file on disk changes
        /// only when Commit is called; disposing without Commit drops every update.
        /// </summary>
        private class DbfTransaction : IDisposable
        {
            public DbfFile DbfFile { get; }
            private readonly Stream _memStream;
            private readonly string _filename;
            public DbfTransaction(string fileName)
            {
                _filename = fileName;
                _memStream = new MemoryStream();
                using (var fs = File.OpenRead(_filename))
                {
                    fs.CopyTo(_memStream);
                }
                // DBF text is decoded and encoded with the Windows-1250 code page.
                DbfFile = new DbfFile(CodePagesEncodingProvider.Instance.GetEncoding(1250));
                // Rewinds after the copy, which leaves the position at the end, so the DBF header
                // is read from the first byte.
                _memStream.Seek(0, SeekOrigin.Begin);
                DbfFile.Open(_memStream);
            }
            public void Commit()
            {
                // Writes the whole buffer, from its start, over the file.
                using (var fs = File.OpenWrite(_filename))
                {
                    _memStream.Seek(0, SeekOrigin.Begin);
                    _memStream.CopyTo(fs);
                }
            }
            public void Dispose()
            {
                _memStream.Dispose();
                DbfFile.Close();
            }
        }

        private static IEnumerable<StravnePerson> ImportProc(DbfTransaction transaction, ChipImportFormat? chipformat1, ChipImportFormat? chipformat2, ChipImportFormat? chipformat3,
            ChipImportFormat? chipformat_d, ChipImportFormat? chipformat2_d, ChipImportFormat? chipformat3_d)
        {
            DateTime now = DateTime.Now;
            // One record object is refilled by each ReadNext call, so values must be copied out
            // before the next row is read.
            DbfRecord record = new DbfRecord(transaction.DbfFile.Header) { AllowDecimalTruncate = true };
            while (transaction.DbfFile.ReadNext(record))
            {
                // Rows that already carry an import date are skipped; discarded rows are not
                // filtered here and are returned with Discarded set.
                if (string.IsNullOrWhiteSpace(record["DAT_IMPV"]))
                {
                    yield return RecordToPerson(record, chipformat1, chipformat2, chipformat3, chipformat_d, chipformat2_d, chipformat3_d);
                    // Because this is an iterator, the stamp for a row is written only when the
                    // caller asks for the next element; ToList in ImportPeople consumes every row,
                    // so each returned row is stamped. All rows of one run share the same time,
                    // formatted with the current culture.
                    record["DAT_IMPV"] = now.ToString();//write import date
                    transaction.DbfFile.Update(record);
                }
            }
        }

        public Stravne5Import(Stravne5Ctx astravnectx)
        {
            this.stravnectx = astravnectx;
            // Reads the whole DBF file during construction, so the file must exist and be readable
            // before ImportPeople is called.
            transaction = new DbfTransaction(stravnectx.DBFFile);
        }

        /// <summary>
        /// Returns null when the user closes either mapping dialog without confirming, and throws
        /// InvalidOperationException when a mapping stays invalid; in both cases Commit is not
        /// reached, so the import stamps never reach the file.
        /// </summary>
        public Import.ImportLog ImportPeople(bool isInteractive)
        {
            List<StravnePerson> stravne = ImportProc(transaction, stravnectx.ChipImportFormat1, stravnectx.ChipImportFormat2, stravnectx.ChipImportFormat3,
                stravnectx.ChipImportFormat1_D, stravnectx.ChipImportFormat2_D, stravnectx.ChipImportFormat3_D).ToList();
            // Discarded people are left out because they go to the discarded team whatever their
            // team name says.
            var externalTeamNames = stravne.Where(p => !p.Discarded).Select(p => p.TeamName).Distinct();
            var externalTeamMapVM = new ExternalTeamMapVM(new HashSet<string>(externalTeamNames), stravnectx.DefaultTeam);
            if (externalTeamMapVM.Mapping.Count > 0)
            {
                if (isInteractive)
                {
                    // ShowDialog returns a nullable bool; anything but true, such as closing the
                    // window, cancels the import.
                    if (new Window
                    {
                        Content = new ExternalTeamMapV(),
                        DataContext = externalTeamMapVM,
                        Width = 350,
                        Height = 350
                    }.ShowDialog() != true)
                        return null;
                }
                else
                {
                    // Without a user, AddAll and Save are applied to the team mapping before its
                    // validity is checked.
                    externalTeamMapVM.AddAll();
                    externalTeamMapVM.Save();
                }
            }
            if (!externalTeamMapVM.MappingValid)
            {
                throw new InvalidOperationException("team mapping could not be unambiguously resolved");
            }
            // Blank group names are left out; unlike team names, groups get no automatic handling
            // when not interactive, only the validity check.
            var personGroupMapVM = new CoursePersongroupMapVM(new HashSet<string>(stravne.Where(p => !string.IsNullOrEmpty(p.Group)).Select(p => p.Group)));
            if (isInteractive && personGroupMapVM.Mapping.Count > 0)
            {
                if (new Window
                {
                    Content = new CoursePersongroupMap(),
                    DataContext = personGroupMapVM,
                    Width = 300,
                    Height = 350
                }.ShowDialog() != true)
                    return null;
            }
            if (!personGroupMapVM.MappingValid)
            {
                throw new InvalidOperationException("Persongroup mapping could not be unambiguously resolved");
            }

            using (var dbContext = new CsbehereDbContext())
            {
                // Left join of each external team name with the alias table, giving a dictionary
                // from name to team that is read per person below.
                var teamsByName = (from tn in externalTeamNames
                                   join ta in dbContext.teamaliases on tn equals ta.teamalias1 into tal
                                   from ta in tal.DefaultIfEmpty()
                                   select new { Name = tn, Team = ta.team }).ToDictionary(kv => kv.Name, kv => kv.Team);
                foreach (var p in stravne)
                {
                    // The lookup by team name applies only to non-discarded people, and their
                    // names are present because the dictionary keys are the same names drawn from
                    // non-discarded people.
                    p.TeamId = p.Discarded ? stravnectx.DiscardedTeam.teamid : teamsByName[p.TeamName].teamid;
                    p.ForceTeam = p.Discarded;
                    p.UpdateOnly = p.Discarded;
                }
            }
            var log = Import.ImportPeopleSequentially(stravne,
                new Import.ImportOptions(),
                Import.MissingCourseHandlingStrategy.create,
                isInteractive);
            // Committed only after the people import returns, so an exception there leaves the
            // file unstamped and the same rows are read again on the next run.
            transaction.Commit();
            foreach (var person in stravne.Where(i => i.BrokenKeys.Any()))
            {
                // Two broken cards give one message listing both, joined with a comma, while
                // exactly one gives the singular message; Single cannot fail there because the
                // filter ensures at least one.
                if (person.BrokenKeys.Length > 1)
                {
                    log.AddMessage($"Člověk {person.FirstName} {person.LastName} ({person.ID}) má neplatná čísla karet {string.Join(", ", person.BrokenKeys)}, importován bez těchto karet");
                }
                else
                {
                    log.AddMessage($"Člověk {person.FirstName} {person.LastName} ({person.ID}) má neplatné číslo karty {person.BrokenKeys.Single()}, importován bez této karty");
                }
            }
            return log;
        }

        public void Dispose()
        {
            transaction.Dispose();
        }
    }
}

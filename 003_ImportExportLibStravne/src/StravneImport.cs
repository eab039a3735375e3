/*
 * Imports people from a DBF table in one static call, reading one card column per row with a
 * single chip format. ImportPeople opens the file in a memory buffer through DbfTransaction and
 * drains ImportProc, which turns each row that is neither discarded nor already stamped into a
 * StravnePerson and stamps it. It then resolves team names and person groups through dialogs or
 * automatic mapping, looks up team ids from database aliases, runs Import.ImportPeopleSequentially
 * and writes the buffer back to the file. Rows whose card text could not be converted are imported
 * without a key and reported in the log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CSBeHereEFModel;
using SocialExplorer.IO.FastDBF;

namespace ImportExportLib.Stravne
{
    public static class StravneImport
    {
        /// <summary>
        /// Each returned row is stamped in the buffer only when the next element is requested, so
        /// the caller must enumerate fully, as ToList does, for every returned row to be stamped.
        /// </summary>
        static IEnumerable<StravnePerson> ImportProc(DbfTransaction transaction, ChipImportFormat chipformat)
        {
            DateTime now = DateTime.Now;
            DbfRecord record = new DbfRecord(transaction.DbfFile.Header) { AllowDecimalTruncate = true };
            while (transaction.DbfFile.ReadNext(record))
            {
                // A row is returned only if VYRAZEN is not exactly "T" and DAT_IMPV is blank;
                // discarded rows are neither imported nor stamped.
                if (!(record["VYRAZEN"] == "T" || !string.IsNullOrWhiteSpace(record["DAT_IMPV"])))
                {
                    yield return RecordToPerson(record, chipformat);
                    record["DAT_IMPV"] = now.ToString();//write import date
                    transaction.DbfFile.Update(record);
                }
            }
        }

        private class StravnePerson : Import.IPerson
        {
            public string ID { get; set; }
            public string FirstName { get; set; }
            public string LastName { get; set; }
            public Import.keyinfo[] Keys { get; set; }
            public string Group { get; set; }
            public int TeamId { get; set; }
            /// <summary>
            /// Team assignment is never forced, and people are never limited to updates in this
            /// import.
            /// </summary>
            public bool ForceTeam => false;
            public bool UpdateOnly => false;
            /// <summary>
            /// Trimmed card text, kept so that a card which produced no key can be named in the
            /// log.
            /// </summary>
            public string Karta { get; set; }
            public string TeamName { get; set; }
        }
        
        private static StravnePerson RecordToPerson(DbfRecord record, ChipImportFormat chipformat)
        {
            var karta = record["KARTA"].Trim();
            var keyTechId = Import.GetKeyTechId(chipformat);
            byte[] key;
            try
            {
                // Any exception from the conversion is swallowed and leaves the person with no key
                // instead of stopping the import.
                key = Import.GetKeyBytes_EmptyAware(karta, chipformat);
            }
            catch
            {
                key = null;
            }

            return new StravnePerson()
            {
                FirstName = record["JMENO"].Trim(),
                LastName = record["PRIJMENI"].Trim(),
                ID = record["ID_C"].Trim(),
                Group = record["TRIDA"].Trim(),
                Karta = karta,
                Keys = key == null ? Array.Empty<Import.keyinfo>() : new[] { new Import.keyinfo(keyTechId, key, karta) },
                TeamName = record["KAT_VRA"].Trim(),
            };
        }

        /// <summary>
        /// Returns null when the user cancels a mapping dialog and throws InvalidOperationException
        /// when a mapping stays invalid; in both cases the transaction is disposed without Commit,
        /// so the stamps are lost and those rows are read again next time.
        /// </summary>
        public static Import.ImportLog ImportPeople(StravneCtx stravnectx, bool isInteractive)
        {
            using (var transaction = new DbfTransaction(stravnectx.DBFFile))
            {
                List<StravnePerson> stravne = ImportProc(transaction, stravnectx.KeyTechId).ToList();

                // Every person's team name is collected, since discarded rows were already
                // filtered out by ImportProc.
                var externalTeamNames = stravne.Select(p => p.TeamName).Distinct();
                var externalTeamMapVM = new ExternalTeamMapVM(new HashSet<string>(externalTeamNames), stravnectx.DefaultTeam);
                if (externalTeamMapVM.Mapping.Count > 0)
                {
                    if (isInteractive)
                    {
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
                        // Non-interactive runs add and save every team mapping automatically.
                        externalTeamMapVM.AddAll();
                        externalTeamMapVM.Save();
                    }
                }
                if (!externalTeamMapVM.MappingValid)
                {
                    throw new InvalidOperationException("team mapping could not be unambiguously resolved");
                }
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
                    var teamsByName = (from tn in externalTeamNames
                                       join ta in dbContext.teamaliases on tn equals ta.teamalias1 into tal
                                       from ta in tal.DefaultIfEmpty()
                                       select new { Name = tn, Team = ta.team }).ToDictionary(kv => kv.Name, kv => kv.Team);
                    foreach (var p in stravne)
                    {
                        // Every person's team name is among the dictionary keys, because the
                        // dictionary was built from the same names.
                        p.TeamId = teamsByName[p.TeamName].teamid;
                    }
                }
                var log = Import.ImportPeopleSequentially(stravne,
                    new Import.ImportOptions { ImportChip = stravnectx.DoImportKeys },
                    Import.MissingCourseHandlingStrategy.create,
                    isInteractive);

                // The buffer holding the new import dates is written to disk only after the people
                // import has returned.
                transaction.Commit();
                // A non-empty card text that produced no key is reported; an empty card is not
                // reported.
                foreach (var person in stravne.Where(i => !string.IsNullOrEmpty(i.Karta) && i.Keys.Length == 0))
                {
                    log.AddMessage($"Člověk {person.FirstName} {person.LastName} ({person.ID}) má neplatné číslo karty {person.Karta}, importován bez karty");
                }
                return log;
            }
        }
        
        /// <summary>
        /// Keeps the file in a memory copy, so reads and updates touch only the copy until Commit
        /// writes it over the file; Dispose without Commit drops them.
        /// </summary>
        private class DbfTransaction: IDisposable
        {
            public DbfFile DbfFile { get; private set; }
            private Stream _memStream;
            private readonly string _filename;

            public DbfTransaction(string fileName)
            {
                _filename = fileName;
                Rollback();
            }

            /// <summary>
            /// Replaces the buffer and the DbfFile with a fresh copy of the file, dropping any
            /// uncommitted updates; the constructor uses it for the first load.
            /// </summary>
            public void Rollback()
            {
                _memStream = new MemoryStream();
                using (var fs = File.OpenRead(_filename))
                {
                    fs.CopyTo(_memStream);
                    // Rewinds before Open so the DBF header is read from the first byte.
                    _memStream.Seek(0, SeekOrigin.Begin);
                }
                // Text fields use the Windows-1250 code page.
                DbfFile = new DbfFile(CodePagesEncodingProvider.Instance.GetEncoding(1250));
                DbfFile.Open(_memStream);
            }

            public void Commit()
            {
                using (var fs = File.OpenWrite(_filename))
                {
                    _memStream.Seek(0, SeekOrigin.Begin);
                    _memStream.CopyTo(fs);
                }
            }

            public void Dispose()
            {
                _memStream.Dispose();
                DbfFile?.Close();
            }
        }
    }
}

/*
 * Checks the key parsers, person import, the Stravné add-in's dbf readers, the team and course
 * mapping view models, and how the service client connects. The Stravné importers are reached by
 * reflection in the built add-in assembly and fed a dBase file written here. This covers the path
 * from a code page 1250 file to a person entity. SlowService is created by the client from its
 * assembly-qualified name and counts subscriptions in a static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using System.Text;
using CSBeHereEFModel;
using CSBeHereSrvAccess;
using ImportExportLib;
using Xunit;

namespace MilaLio.Tests
{
    public class ImportAndServiceTests
    {
        /// <summary>
        /// Supplies the fields ApplyPerson reads. By default it has one key whose text, 258, is its
        /// bytes 01 02 read as a number.
        /// </summary>
        class ImportedPerson : Import.IPerson
        {
            public string ID { get; set; } = "77";
            public string FirstName { get; set; } = "Jan";
            public string LastName { get; set; } = "Novák";
            public Import.keyinfo[] Keys { get; set; } = { new Import.keyinfo(1, new byte[] { 1, 2 }, "258") };
            public string Group { get; set; }
            public int TeamId { get; set; } = 5;
            public bool ForceTeam { get; set; }
            public bool UpdateOnly { get; set; }
        }

        /// <summary>
        /// Service used by the in-process connection test. Only Subscribe does any work: it sleeps
        /// 100 ms so that concurrent connects overlap, then counts the call.
        /// </summary>
        public class SlowService : ICSBehereSrvConnection
        {
            /// <summary>
            /// Static, so calls on every instance the client creates add to one count.
            /// </summary>
            public static int Subscribed;
            public void Subscribe() { Thread.Sleep(100); Interlocked.Increment(ref Subscribed); }
            public string[] GetAddins() => null;
            public void KickAll() { }
            public void RefreshLicence() { }
            public DateTime? LicenseValidTo() => null;
            public void SetLicenceProperties(string customerExternalID, string customerNote) { }
            public Tuple<string, string> GetLicenceProperties() => null;
            public Task<ControllerInfo[]> GetConnectedControllersAsync() => null;
            public Task<bool> UploadOfflineAuthorizationAsync(int controllerid, bool onlyIfDifferent) => null;
            public Task DownloadAuthLogsFromDeviceAsync(int controllerid) => null;
            public Task OpenDoorAsync(int controllerid, int milliseconds) => null;
        }

        /// <summary>
        /// Dbf1250 lays out its fields and takes its values in this order.
        /// </summary>
        static readonly string[] stravneColumns = { "JMENO", "PRIJMENI", "TRIDA", "KAT_VRA", "ID_C", "VYRAZEN", "DAT_IMPV", "KARTA", "KARTA2", "KARTA3", "KARTA_D", "KARTA2_D", "KARTA3_D" };

        /// <summary>
        /// A dBase III file of one record written in code page 1250, the values in the order of stravneColumns.
        /// </summary>
        static string Dbf1250(params string[] values)
        {
            // GetTempFileName creates the file, and the caller deletes it.
            var path = Path.GetTempFileName();
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // Version byte 3 marks dBase III; the three last-update date bytes are left zero.
                w.Write(new byte[] { 3, 0, 0, 0 });
                // Record count 1, written as a four-byte little-endian int.
                w.Write(1);
                // Header length is 32 header bytes, 32 per field descriptor and 1 terminator byte.
                // For 13 columns that is 33 + 416 = 449.
                w.Write((short)(33 + 32 * stravneColumns.Length));
                // Record length is 1 deletion-flag byte plus 20 per field: 1 + 260 = 261.
                w.Write((short)(1 + 20 * stravneColumns.Length));
                // Fills the rest of the 32-byte header.
                w.Write(new byte[20]);
                foreach (var c in stravneColumns)
                {
                    // Field name, null-padded to 11 bytes.
                    w.Write(Encoding.ASCII.GetBytes(c.PadRight(11, '\0')));
                    // DAT_IMPV is typed as a date and the rest as character fields, all 20 wide.
                    w.Write((byte)(c == "DAT_IMPV" ? 'D' : 'C'));
                    w.Write(new byte[4]);
                    w.Write((byte)20);
                    // Rest of the 32-byte descriptor.
                    w.Write(new byte[15]);
                }
                // Ends the field descriptors.
                w.Write((byte)0x0D);
                // The leading space marks the record as not deleted, and missing values become
                // blanks. PadRight does not truncate, so each value must be at most 20 characters.
                // The encoding comes straight from the provider, so no provider registration is
                // needed.
                w.Write(CodePagesEncodingProvider.Instance.GetEncoding(1250).GetBytes(" " + string.Concat(stravneColumns.Select((c, i) => (i < values.Length ? values[i] : "").PadRight(20)))));
            }
            return path;
        }

        /// <summary>
        /// The one person that the importer of the built Stravné add-in reads from dbf.
        /// </summary>
        static Import.IPerson ReadStravne(string importer, string dbf)
        {
            // The add-in is found under the client's Addins folder by the same path rule as
            // ClientTests.Built.
            var type = ClientTests.Built("Addins/ImportExportLibStravne.dll").GetType("ImportExportLib.Stravne." + importer);
            var proc = type.GetMethod("ImportProc", BindingFlags.Static | BindingFlags.NonPublic);
            // Parameters of type ChipImportFormat get MifareHex and all others get null; the first
            // is then replaced by the reader over the file.
            var args = proc.GetParameters().Select(p => p.ParameterType == typeof(ChipImportFormat) ? (object)ChipImportFormat.MifareHex : null).ToArray();
            // DbfTransaction is private and nested in the importer type, so it is created through
            // Activator with the path as its argument.
            args[0] = Activator.CreateInstance(type.GetNestedType("DbfTransaction", BindingFlags.NonPublic), dbf);
            // Single fails the test unless exactly one person comes back.
            return ((IEnumerable<Import.IPerson>)proc.Invoke(null, args)).Single();
        }

        [Fact]
        public void CardNumbersParseByTheirFormatAndMalformedOnesThrow()
        {
            // Decimal input is trimmed and written as four big-endian bytes: 4567890 is
            // 0x0045B352.
            Assert.Equal(new byte[] { 0x00, 0x45, 0xB3, 0x52 }, Import.GetKeyBytes(" 0004567890 ", ChipImportFormat.EMDecimal));
            // The Wiegand26 format is facility,number: 69 becomes one byte and 12345 becomes the
            // two bytes 0x30 0x39.
            Assert.Equal(new byte[] { 69, 0x30, 0x39 }, Import.GetKeyBytes("069,12345", ChipImportFormat.EMWiegand26));
            // Hex input is case-insensitive and must give exactly four bytes.
            Assert.Equal(new byte[] { 0x04, 0xA1, 0xB2, 0xC3 }, Import.GetKeyBytes("04a1B2C3", ChipImportFormat.MifareHex));
            Assert.Equal((1, 2), (Import.GetKeyTechId(ChipImportFormat.EMWiegand26), Import.GetKeyTechId(ChipImportFormat.MifareHex)));

            // These are rejected: a hex letter in a decimal number, a facility of 300 that exceeds
            // one byte, and a hex number of only three bytes.
            Assert.Throws<FormatException>(() => Import.GetKeyBytes("45a7", ChipImportFormat.EMDecimal));
            Assert.Throws<FormatException>(() => Import.GetKeyBytes("300,1", ChipImportFormat.EMWiegand26));
            Assert.Throws<FormatException>(() => Import.GetKeyBytes("04A1B2", ChipImportFormat.MifareHex));
            Assert.Throws<FormatException>(() => Import.GetKeyBytes_EmptyAware("x", ChipImportFormat.MifareHex));
            // Blank input gives null only in the EmptyAware variant; anything unparseable still
            // throws.
            Assert.Null(Import.GetKeyBytes_EmptyAware("  ", ChipImportFormat.MifareHex));
        }

        [Fact]
        public void ImportCreatesOrUpdatesAPersonByTheRules()
        {
            var group = new persongroup { name = "1.A" };
            var created = Import.ApplyPerson(new ImportedPerson(), null, group, new Import.ImportOptions());
            Assert.Equal(("77", "Jan", "Novák", 5, group), (created.externalid, created.firstname, created.lastname, created.teamid, created.persongroup));
            Assert.Equal("258", created.personkeys.Single().text);

            var existing = new person { externalid = "77", firstname = "J.", teamid = 3 };
            existing.personkeys.Add(new personkey { keytechid = 1, keydata = new byte[] { 1, 2 } });
            // The key already on file is matched and not added again, so the new key brings the
            // count to 2. The first name is overwritten, but teamid stays 3.
            var updated = Import.ApplyPerson(new ImportedPerson { Keys = new[] { new Import.keyinfo(1, new byte[] { 1, 2 }, "258"), new Import.keyinfo(2, new byte[] { 9 }, "09") } }, existing, null, new Import.ImportOptions());
            Assert.Same(existing, updated);
            Assert.Equal(("Jan", 3, 2), (updated.firstname, updated.teamid, updated.personkeys.Count));

            // ForceTeam makes the imported team replace the existing person's team.
            Assert.Equal(5, Import.ApplyPerson(new ImportedPerson { ForceTeam = true }, new person(), null, new Import.ImportOptions()).teamid);
            // UpdateOnly with no existing person creates nothing.
            Assert.Null(Import.ApplyPerson(new ImportedPerson { UpdateOnly = true }, null, null, new Import.ImportOptions()));
            Assert.Empty(Import.ApplyPerson(new ImportedPerson(), null, null, new Import.ImportOptions { ImportChip = false }).personkeys);

            var dbf = Dbf1250("Jiří", "Novák", "Žáci");
            foreach (var importer in new[] { "StravneImport", "Stravne5Import" })
            {
                var read = ReadStravne(importer, dbf);
                var person = Import.ApplyPerson(read, null, null, new Import.ImportOptions());
                // Both importers must keep the Czech letters of the code page 1250 file, and the
                // third column, TRIDA, comes back as Group.
                Assert.Equal(("Jiří", "Novák", "Žáci"), (person.firstname, person.lastname, read.Group));
            }
            File.Delete(dbf);
        }

        [Fact]
        public void TeamsNeedOneSavedAliasEachAndCoursesNoAmbiguousOne()
        {
            var deflt = new team { teamid = 1 };
            var teams = new List<team> { deflt, new team { teamid = 2 } };
            // A and B already have saved aliases, so only C is left to map. The mapping stays
            // invalid while C has no target.
            var vm = new ExternalTeamMapVM(new HashSet<string> { "A", "B", "C" }, new team { teamid = 1 }, teams, new Dictionary<string, int> { ["A"] = 1, ["B"] = 2 });
            Assert.Equal("C", vm.Mapping.Single().ExternalName);
            Assert.False(vm.MappingValid);
            vm.AddAll();
            // AddAll maps C to the team with id 1 taken from the list, not to the separate default
            // instance passed to the constructor.
            Assert.Same(deflt, vm.Mapping.Single().Target);
            Assert.True(new ExternalTeamMapVM(new HashSet<string> { "A" }, deflt, teams, new Dictionary<string, int> { ["A"] = 1 }).MappingValid);

            var counts = new Dictionary<string, int> { ["X"] = 1, ["Y"] = 2 };
            // X counts 1 and Z is absent, and both are accepted. Y counts 2 and is refused.
            Assert.True(new CoursePersongroupMapVM(new HashSet<string> { "X", "Z" }, new List<persongroup>(), counts).MappingValid);
            Assert.False(new CoursePersongroupMapVM(new HashSet<string> { "Y" }, new List<persongroup>(), counts).MappingValid);
        }

        [Fact]
        public void AnUnreachableServiceLeavesTheClientNotStartedAndReportsTheError()
        {
            var client = new CSBehereSrvConnection(new[] { "net.tcp://localhost:1/CSBeHere" });
            var errors = new List<OtherEventArgs>();
            client.OnConnectError += (s, e) => errors.Add(e);

            // Connect completes instead of throwing. The failure shows only in the status, the
            // error event and the Connection property.
            Assert.True(client.Connect().Wait(TimeSpan.FromSeconds(60)));

            Assert.Equal(ClientStatEnum.NotStarted, client.ClientStats());
            Assert.Equal("net.tcp://localhost:1/CSBeHere", errors.Single().ServerID);
            Assert.Throws<InvalidOperationException>(() => client.Connection);
            Assert.Contains("nepřipojeno", client.GetClientInfos());

            // Calls that reconnect at once share one connect: one channel, subscribed once.
            var shared = new CSBehereSrvConnection(new[] { "inprocess:" + typeof(SlowService).AssemblyQualifiedName });
            // Eight Connect calls start together while SlowService.Subscribe sleeps, so they
            // overlap. A count of 1 shows they all joined one connect.
            Assert.True(Task.WhenAll(Enumerable.Range(0, 8).Select(_ => shared.Connect())).Wait(TimeSpan.FromSeconds(60)));
            Assert.Equal((1, ClientStatEnum.AllStarted), (SlowService.Subscribed, shared.ClientStats()));
        }
    }
}

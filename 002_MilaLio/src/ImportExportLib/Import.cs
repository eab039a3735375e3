using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using CSBeHereEFModel;

namespace ImportExportLib
{
    /// <summary>
    /// How a card number is written in the imported file.
    /// </summary>
    public enum ChipImportFormat
    {
        /// <summary>
        /// An EM card (125 kHz), its 32-bit number in decimal, e.g. 0004567890.
        /// </summary>
        EMDecimal,
        /// <summary>
        /// An EM card as Wiegand 26: facility (0-255) and number (0-65535), e.g. 069,12345.
        /// </summary>
        EMWiegand26,
        /// <summary>
        /// A Mifare card (13.56 MHz), its UID of 4 or 7 bytes in hexadecimal.
        /// </summary>
        MifareHex
    }

    public static class Import
    {
        public interface IPerson
        {
            /// <summary>
            /// The person's id in the imported system.
            /// </summary>
            string ID { get; }
            string FirstName { get; }
            string LastName { get; }
            keyinfo[] Keys { get; }
            /// <summary>
            /// The course (school class) of the person; empty = none.
            /// </summary>
            string Group { get; }
            int TeamId { get; }
            /// <summary>
            /// The team is set for an existing person too, not only for a new one.
            /// </summary>
            bool ForceTeam { get; }
            /// <summary>
            /// Only an existing person is updated; none is created.
            /// </summary>
            bool UpdateOnly { get; }
        }

        public class keyinfo
        {
            public keyinfo(int keytechid, byte[] key, string text)
            {
                this.keytechid = keytechid;
                this.key = key;
                this.text = text;
            }

            public int keytechid { get; }
            public byte[] key { get; }
            public string text { get; }
        }

        public class ImportOptions
        {
            public bool ImportChip { get; set; } = true;
        }

        /// <summary>
        /// What happens to a course that no person group is mapped to: create makes a group of its
        /// name.
        /// </summary>
        public enum MissingCourseHandlingStrategy
        {
            create
        }

        public class ImportLog
        {
            public List<string> Messages { get; } = new List<string>();

            public void AddMessage(string message) => Messages.Add(message);

            public override string ToString() => string.Join(Environment.NewLine, Messages);
        }

        /// <summary>
        /// The key technology of a format: 1 for EM (125 kHz), 2 for Mifare (13.56 MHz).
        /// </summary>
        public static int GetKeyTechId(ChipImportFormat format) => format == ChipImportFormat.MifareHex ? 2 : 1;

        /// <summary>
        /// The bytes of the card, most significant first; throws FormatException for a card not
        /// written in the format.
        /// </summary>
        public static byte[] GetKeyBytes(string card, ChipImportFormat format)
        {
            card = card?.Trim() ?? "";
            switch (format)
            {
                case ChipImportFormat.EMDecimal:
                    if (!card.All(char.IsDigit) || !uint.TryParse(card, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                        break;
                    return new[] { (byte)(number >> 24), (byte)(number >> 16), (byte)(number >> 8), (byte)number };
                case ChipImportFormat.EMWiegand26:
                    var parts = card.Split(',');
                    if (parts.Length != 2 || !byte.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var facility)
                        || !ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var cardnr))
                        break;
                    return new[] { facility, (byte)(cardnr >> 8), (byte)cardnr };
                case ChipImportFormat.MifareHex:
                    if ((card.Length != 8 && card.Length != 14) || !card.All(Uri.IsHexDigit))
                        break;
                    return Enumerable.Range(0, card.Length / 2).Select(i => byte.Parse(card.Substring(2 * i, 2), NumberStyles.HexNumber)).ToArray();
            }
            throw new FormatException($"Číslo karty {card} neodpovídá formátu {format}.");
        }

        /// <summary>
        /// As GetKeyBytes, but an empty card gives no key (null).
        /// </summary>
        public static byte[] GetKeyBytes_EmptyAware(string card, ChipImportFormat format) => string.IsNullOrWhiteSpace(card) ? null : GetKeyBytes(card, format);

        /// <summary>
        /// Creates or updates the people one by one, each saved on its own; a person is found by
        /// the external id. A course with no person group gets a new group of its name.
        /// </summary>
        public static ImportLog ImportPeopleSequentially(IEnumerable<IPerson> people, ImportOptions options, MissingCourseHandlingStrategy strategy, bool isInteractive)
        {
            int created = 0, updated = 0, skipped = 0;
            using (var ctx = new CsbehereDbContext())
            {
                var groups = ctx.persongroupaliases.Include(a => a.persongroup).ToList().GroupBy(a => a.alias).ToDictionary(g => g.Key, g => g.First().persongroup);
                foreach (var ip in people)
                {
                    if (!string.IsNullOrEmpty(ip.Group) && !groups.ContainsKey(ip.Group))
                        groups[ip.Group] = ctx.persongroupaliases.Add(new persongroupalias { alias = ip.Group, persongroup = new persongroup { name = ip.Group } }).persongroup;
                    var existing = ctx.persons.Include(p => p.personkeys).SingleOrDefault(p => p.externalid == ip.ID);
                    var person = ApplyPerson(ip, existing, string.IsNullOrEmpty(ip.Group) ? null : groups[ip.Group], options);
                    if (person == null)
                        skipped++;
                    else if (existing == null)
                    {
                        ctx.persons.Add(person);
                        created++;
                    }
                    else
                        updated++;
                    ctx.SaveChanges();
                }
            }
            var log = new ImportLog();
            log.AddMessage($"Nově importováno {created}, aktualizováno {updated}, přeskočeno {skipped} osob.");
            return log;
        }

        /// <summary>
        /// The person the import makes of ip: existing updated, or a new one; null when ip is
        /// only to update and there is nobody to. The team is set for a new person or with
        /// ForceTeam; the group when ip has one; the keys the person lacks when ImportChip.
        /// </summary>
        public static person ApplyPerson(IPerson ip, person existing, persongroup group, ImportOptions options)
        {
            if (existing == null && ip.UpdateOnly)
                return null;
            var p = existing ?? new person { externalid = ip.ID };
            p.firstname = ip.FirstName;
            p.lastname = ip.LastName;
            if (existing == null || ip.ForceTeam)
                p.teamid = ip.TeamId;
            if (group != null)
                p.persongroup = group;
            if (options.ImportChip)
                foreach (var k in ip.Keys.Where(k => !p.personkeys.Any(pk => pk.keytechid == k.keytechid && pk.keydata.SequenceEqual(k.key))))
                    p.personkeys.Add(new personkey { keytechid = k.keytechid, keydata = k.key, text = k.text });
            return p;
        }
    }
}

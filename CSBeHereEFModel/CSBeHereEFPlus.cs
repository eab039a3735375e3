using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using CSBeHereEFModel;

namespace CSBeHereEFPlus
{
    public static class CSBeHereFutures
    {
        /// <summary>
        /// The persons saved under the key for the person, read when asked for.
        /// </summary>
        public static PersonListFuture PersonSettingsPersonList(CsbehereDbContext db, int? personid, string key)
            => new PersonListFuture(db.personsettings.Include(s => s.relatedperson).Where(s => s.personid == personid && s.settingkey == key));
    }

    public class PersonListFuture
    {
        private readonly IQueryable<personsetting> query;

        internal PersonListFuture(IQueryable<personsetting> query)
        {
            this.query = query;
        }

        /// <summary>
        /// Reads the list now; false when nothing is saved under the key.
        /// </summary>
        public bool TryImmediate(out IEnumerable<person> persons)
        {
            var rows = query.ToList();
            persons = rows.Where(r => r.relatedperson != null).Select(r => r.relatedperson).ToList();
            return rows.Count > 0;
        }
    }

    /// <summary>
    /// Replaces the persons saved under the key for the person; the caller saves.
    /// </summary>
    public class PersonSettingsSetter
    {
        private readonly CsbehereDbContext db;
        private readonly int personid;
        private readonly string key;

        public PersonSettingsSetter(CsbehereDbContext db, int personid, string key)
        {
            this.db = db;
            this.personid = personid;
            this.key = key;
        }

        public void SetPersons(int?[] personids)
        {
            db.personsettings.RemoveRange(db.personsettings.Where(s => s.personid == personid && s.settingkey == key));
            db.personsettings.AddRange(personids.Select(id => new personsetting { personid = personid, settingkey = key, relatedpersonid = id }));
        }
    }
}

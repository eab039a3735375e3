using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CSBeHereEFModel;
using Lantavex.Base;

namespace ImportExportLib
{
    /// <summary>
    /// An external name and what it is mapped to.
    /// </summary>
    public class MapItem<T> : VMBase where T : class
    {
        private T target;

        public MapItem(string externalname)
        {
            ExternalName = externalname;
        }

        public string ExternalName { get; }
        public T Target { get => target; set => SetProperty(ref target, value); }
    }

    /// <summary>
    /// The external team names of an import that no team alias knows yet, to map to teams.
    /// </summary>
    public class ExternalTeamMapVM : VMBase
    {
        private readonly HashSet<string> names;
        private readonly team defaultTeam;
        private readonly Dictionary<string, int> aliascounts;

        public ExternalTeamMapVM(HashSet<string> externalTeamNames, team defaultTeam) : this(externalTeamNames, defaultTeam, Load(externalTeamNames, out var counts), counts)
        {
        }

        internal ExternalTeamMapVM(HashSet<string> externalTeamNames, team defaultTeam, List<team> teams, Dictionary<string, int> aliascounts)
        {
            names = externalTeamNames;
            this.defaultTeam = defaultTeam;
            this.aliascounts = aliascounts;
            Teams = teams;
            Mapping = new ObservableCollection<MapItem<team>>(names.Where(n => !aliascounts.ContainsKey(n)).OrderBy(n => n).Select(n => new MapItem<team>(n)));
        }

        private static List<team> Load(HashSet<string> names, out Dictionary<string, int> counts)
        {
            using (var ctx = new CsbehereDbContext())
            {
                counts = ctx.teamaliases.Where(a => names.Contains(a.teamalias1)).GroupBy(a => a.teamalias1).ToDictionary(g => g.Key, g => g.Count());
                return ctx.teams.OrderBy(t => t.name).ToList();
            }
        }

        public ObservableCollection<MapItem<team>> Mapping { get; }
        public List<team> Teams { get; }

        /// <summary>
        /// Maps every name not mapped yet to the default team.
        /// </summary>
        public void AddAll()
        {
            foreach (var m in Mapping.Where(m => m.Target == null))
                m.Target = Teams.FirstOrDefault(t => t.teamid == defaultTeam.teamid) ?? defaultTeam;
        }

        /// <summary>
        /// Writes an alias for each mapped name.
        /// </summary>
        public void Save()
        {
            var mapped = Mapping.Where(m => m.Target != null && !aliascounts.ContainsKey(m.ExternalName)).ToList();
            using (var ctx = new CsbehereDbContext())
            {
                ctx.teamaliases.AddRange(mapped.Select(m => new teamalias { teamalias1 = m.ExternalName, teamid = m.Target.teamid }));
                ctx.SaveChanges();
            }
            foreach (var m in mapped)
                aliascounts[m.ExternalName] = 1;
        }

        /// <summary>
        /// Every name has exactly one saved alias.
        /// </summary>
        public bool MappingValid => names.All(n => aliascounts.TryGetValue(n, out var c) && c == 1);
    }

    /// <summary>
    /// The courses of an import that no person group alias knows yet, to map to person groups;
    /// a course left unmapped gets a group of its own at the import.
    /// </summary>
    public class CoursePersongroupMapVM : VMBase
    {
        private readonly HashSet<string> names;
        private readonly Dictionary<string, int> aliascounts;

        public CoursePersongroupMapVM(HashSet<string> groupNames) : this(groupNames, Load(groupNames, out var counts), counts)
        {
        }

        internal CoursePersongroupMapVM(HashSet<string> groupNames, List<persongroup> groups, Dictionary<string, int> aliascounts)
        {
            names = groupNames;
            this.aliascounts = aliascounts;
            PersonGroups = groups;
            Mapping = new ObservableCollection<MapItem<persongroup>>(names.Where(n => !aliascounts.ContainsKey(n)).OrderBy(n => n).Select(n => new MapItem<persongroup>(n)));
        }

        private static List<persongroup> Load(HashSet<string> names, out Dictionary<string, int> counts)
        {
            using (var ctx = new CsbehereDbContext())
            {
                counts = ctx.persongroupaliases.Where(a => names.Contains(a.alias)).GroupBy(a => a.alias).ToDictionary(g => g.Key, g => g.Count());
                return ctx.persongroups.OrderBy(g => g.name).ToList();
            }
        }

        public ObservableCollection<MapItem<persongroup>> Mapping { get; }
        public List<persongroup> PersonGroups { get; }

        /// <summary>
        /// Writes an alias for each course mapped to a group.
        /// </summary>
        public void Save()
        {
            var mapped = Mapping.Where(m => m.Target != null && !aliascounts.ContainsKey(m.ExternalName)).ToList();
            using (var ctx = new CsbehereDbContext())
            {
                ctx.persongroupaliases.AddRange(mapped.Select(m => new persongroupalias { alias = m.ExternalName, persongroupid = m.Target.persongroupid }));
                ctx.SaveChanges();
            }
            foreach (var m in mapped)
                aliascounts[m.ExternalName] = 1;
        }

        /// <summary>
        /// No course has more than one alias.
        /// </summary>
        public bool MappingValid => names.All(n => !aliascounts.TryGetValue(n, out var c) || c == 1);
    }

    /// <summary>
    /// The settings of the Stravné import.
    /// </summary>
    public class StravneCtx
    {
        public string DBFFile { get; set; }
        public ChipImportFormat KeyTechId { get; set; }
        public team DefaultTeam { get; set; }
        public bool DoImportKeys { get; set; } = true;
    }

    /// <summary>
    /// The settings of the Stravné 5 import: a format per card column, null = not imported.
    /// </summary>
    public class Stravne5Ctx
    {
        public string DBFFile { get; set; }
        public ChipImportFormat? ChipImportFormat1 { get; set; }
        public ChipImportFormat? ChipImportFormat2 { get; set; }
        public ChipImportFormat? ChipImportFormat3 { get; set; }
        public ChipImportFormat? ChipImportFormat1_D { get; set; }
        public ChipImportFormat? ChipImportFormat2_D { get; set; }
        public ChipImportFormat? ChipImportFormat3_D { get; set; }
        public team DefaultTeam { get; set; }
        /// <summary>
        /// Discarded people go here.
        /// </summary>
        public team DiscardedTeam { get; set; }
    }
}

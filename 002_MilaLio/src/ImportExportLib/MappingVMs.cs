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
    /// External names of an import, those without a saved alias to be mapped; Save writes an
    /// alias for each mapped one.
    /// </summary>
    public abstract class AliasMapVM<T> : VMBase where T : class
    {
        protected readonly HashSet<string> names;
        protected readonly Dictionary<string, int> aliascounts;

        protected AliasMapVM(HashSet<string> names, Dictionary<string, int> aliascounts)
        {
            this.names = names;
            this.aliascounts = aliascounts;
            Mapping = new ObservableCollection<MapItem<T>>(names.Where(n => !aliascounts.ContainsKey(n)).OrderBy(n => n).Select(n => new MapItem<T>(n)));
        }

        public ObservableCollection<MapItem<T>> Mapping { get; }

        protected abstract void AddAliases(CsbehereDbContext ctx, IEnumerable<MapItem<T>> mapped);

        public void Save()
        {
            var mapped = Mapping.Where(m => m.Target != null && !aliascounts.ContainsKey(m.ExternalName)).ToList();
            using (var ctx = new CsbehereDbContext())
            {
                AddAliases(ctx, mapped);
                ctx.SaveChanges();
            }
            foreach (var m in mapped)
                aliascounts[m.ExternalName] = 1;
        }
    }

    /// <summary>
    /// The external team names of an import that no team alias knows yet, to map to teams.
    /// </summary>
    public class ExternalTeamMapVM : AliasMapVM<team>
    {
        private readonly team defaultTeam;

        public ExternalTeamMapVM(HashSet<string> externalTeamNames, team defaultTeam) : this(externalTeamNames, defaultTeam, Load(externalTeamNames, out var counts), counts)
        {
        }

        internal ExternalTeamMapVM(HashSet<string> externalTeamNames, team defaultTeam, List<team> teams, Dictionary<string, int> aliascounts) : base(externalTeamNames, aliascounts)
        {
            this.defaultTeam = defaultTeam;
            Teams = teams;
        }

        private static List<team> Load(HashSet<string> names, out Dictionary<string, int> counts)
        {
            using (var ctx = new CsbehereDbContext())
            {
                counts = ctx.teamaliases.Where(a => names.Contains(a.teamalias1)).GroupBy(a => a.teamalias1).ToDictionary(g => g.Key, g => g.Count());
                return ctx.teams.OrderBy(t => t.name).ToList();
            }
        }

        public List<team> Teams { get; }

        /// <summary>
        /// Maps every name not mapped yet to the default team.
        /// </summary>
        public void AddAll()
        {
            foreach (var m in Mapping.Where(m => m.Target == null))
                m.Target = Teams.FirstOrDefault(t => t.teamid == defaultTeam.teamid) ?? defaultTeam;
        }

        protected override void AddAliases(CsbehereDbContext ctx, IEnumerable<MapItem<team>> mapped)
            => ctx.teamaliases.AddRange(mapped.Select(m => new teamalias { teamalias1 = m.ExternalName, teamid = m.Target.teamid }));

        /// <summary>
        /// Every name has exactly one saved alias.
        /// </summary>
        public bool MappingValid => names.All(n => aliascounts.TryGetValue(n, out var c) && c == 1);
    }

    /// <summary>
    /// The courses of an import that no person group alias knows yet, to map to person groups;
    /// a course left unmapped gets a group of its own at the import.
    /// </summary>
    public class CoursePersongroupMapVM : AliasMapVM<persongroup>
    {
        public CoursePersongroupMapVM(HashSet<string> groupNames) : this(groupNames, Load(groupNames, out var counts), counts)
        {
        }

        internal CoursePersongroupMapVM(HashSet<string> groupNames, List<persongroup> groups, Dictionary<string, int> aliascounts) : base(groupNames, aliascounts)
        {
            PersonGroups = groups;
        }

        private static List<persongroup> Load(HashSet<string> names, out Dictionary<string, int> counts)
        {
            using (var ctx = new CsbehereDbContext())
            {
                counts = ctx.persongroupaliases.Where(a => names.Contains(a.alias)).GroupBy(a => a.alias).ToDictionary(g => g.Key, g => g.Count());
                return ctx.persongroups.OrderBy(g => g.name).ToList();
            }
        }

        public List<persongroup> PersonGroups { get; }

        protected override void AddAliases(CsbehereDbContext ctx, IEnumerable<MapItem<persongroup>> mapped)
            => ctx.persongroupaliases.AddRange(mapped.Select(m => new persongroupalias { alias = m.ExternalName, persongroupid = m.Target.persongroupid }));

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

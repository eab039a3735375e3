/*
 * Sets up the Entity Framework 6 code-first model of the database on SQL Server. The static
 * constructor registers an initializer that only creates a missing database and seeds it. The
 * configuration class registers the SQL Server provider in code, and OnModelCreating adds the
 * relationships that the conventions cannot infer. It also turns off cascade delete on several
 * required keys.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;

namespace CSBeHereEFModel
{
    /// <summary>
    /// The connection string named CsbehereDbContext; without one EF's default SQL Server
    /// connection is used.
    /// </summary>
    public partial class CsbehereDbContext : DbContext
    {
        /// <summary>
        /// A static constructor runs once, before the first context is created, so the initializer
        /// is in place before Entity Framework first touches the database.
        /// </summary>
        static CsbehereDbContext()
        {
            Database.SetInitializer(new CsbehereDbInitializer());
        }

        /// <summary>
        /// Types without a set here, such as rolecontroller and advancedscheduleweek, still enter
        /// the model through navigations or through the configuration in OnModelCreating.
        /// </summary>
        public DbSet<activity> activities { get; set; }
        public DbSet<advancedschedule> advancedschedules { get; set; }
        public DbSet<area> areas { get; set; }
        public DbSet<authentication> authentications { get; set; }
        public DbSet<controllerdoorstate> controllerdoorstates { get; set; }
        public DbSet<controllerlog> controllerlogs { get; set; }
        public DbSet<controller> controllers { get; set; }
        public DbSet<controllerwakeup> controllerwakeups { get; set; }
        public DbSet<csbehereglobal> csbehereglobals { get; set; }
        public DbSet<dooropening> dooropenings { get; set; }
        public DbSet<exceptionlog> exceptionlogs { get; set; }
        public DbSet<executioninfo> executioninfoes { get; set; }
        public DbSet<globalemail> globalemails { get; set; }
        public DbSet<holiday> holidays { get; set; }
        public DbSet<personduty> personduties { get; set; }
        public DbSet<personsetting> personsettings { get; set; }
        public DbSet<persongroupalias> persongroupaliases { get; set; }
        public DbSet<persongroup> persongroups { get; set; }
        public DbSet<person> persons { get; set; }
        public DbSet<relocationrule> relocationrules { get; set; }
        public DbSet<role> roles { get; set; }
        public DbSet<scheduledjob> scheduledjobs { get; set; }
        public DbSet<signal> signals { get; set; }
        public DbSet<smtpsetting> smtpsettings { get; set; }
        public DbSet<teamalias> teamaliases { get; set; }
        public DbSet<team> teams { get; set; }
        public DbSet<vacation> vacations { get; set; }
        public DbSet<weekschedule> weekschedules { get; set; }
        public DbSet<wiegandbutton> wiegandbuttons { get; set; }
        public DbSet<worktimechange> worktimechanges { get; set; }
        public DbSet<worktimerounding> worktimeroundings { get; set; }
        public DbSet<zone> zones { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // With no inverse collection on the other side, WithMany() maps these two relations as
            // many-to-many through a join table.
            modelBuilder.Entity<zone>().HasMany(z => z.areas).WithMany();
            modelBuilder.Entity<person>().HasMany(p => p.roles).WithMany();
            // The leader is optional and keyed by the nullable leaderid, so a team can exist
            // before any of its persons.
            modelBuilder.Entity<team>().HasOptional(t => t.leader).WithMany().HasForeignKey(t => t.leaderid);
            // rolecontroller has no single id property, so without this composite key the entity
            // would have no key and the model would fail to build.
            modelBuilder.Entity<rolecontroller>().HasKey(rc => new { rc.controllerid, rc.roleid });
            // A row that other rows still reference is not deleted; only its parts (shifts, keys,
            // door rights, aliases, links and the like) go with it.
            modelBuilder.Entity<person>().HasRequired(p => p.team).WithMany().HasForeignKey(p => p.teamid).WillCascadeOnDelete(false);
            // Entity Framework makes required keys cascade by convention, and SQL Server refuses
            // foreign keys that give a table more than one cascade path, so each of these keys
            // opts out.
            modelBuilder.Entity<team>().HasRequired(t => t.worktimerounding).WithMany().HasForeignKey(t => t.worktimeroundingid).WillCascadeOnDelete(false);
            modelBuilder.Entity<advancedscheduleweek>().HasRequired(w => w.weekschedule).WithMany().HasForeignKey(w => w.weekscheduleid).WillCascadeOnDelete(false);
            modelBuilder.Entity<worktimechange>().HasRequired(w => w.person2).WithMany().HasForeignKey(w => w.personid).WillCascadeOnDelete(false);
            modelBuilder.Entity<dooropening>().HasRequired(d => d.controller).WithMany().HasForeignKey(d => d.controllerid).WillCascadeOnDelete(false);
            modelBuilder.Entity<signal>().HasRequired(s => s.authentdevice).WithMany().HasForeignKey(s => s.authentdeviceid).WillCascadeOnDelete(false);
            modelBuilder.Entity<vacation>().HasRequired(v => v.activity).WithMany().HasForeignKey(v => v.activityid).WillCascadeOnDelete(false);
            modelBuilder.Entity<vacation>().HasRequired(v => v.personduty).WithMany().HasForeignKey(v => v.persondutyid).WillCascadeOnDelete(false);
        }
    }

    public class CsbehereDbConfiguration : DbConfiguration
    {
        public CsbehereDbConfiguration()
        {
            // Registering the provider here means the application configuration file does not have
            // to declare it.
            SetProviderFactory(SqlProviderServices.ProviderInvariantName, SqlClientFactory.Instance);
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
            SetDefaultConnectionFactory(new SqlConnectionFactory());
        }
    }

    /// <summary>
    /// Creates the schema of a missing database with its one csbehereglobal row.
    /// </summary>
    public class CsbehereDbInitializer : CreateDatabaseIfNotExists<CsbehereDbContext>
    {
        /// <summary>
        /// Seed runs only when the initializer has just created the database, so an existing
        /// database never gets a second row.
        /// </summary>
        protected override void Seed(CsbehereDbContext context)
        {
            // 22 is the first schema version with backupspath, which DBUtils reads from then on.
            context.csbehereglobals.Add(new csbehereglobal { dbversion = 22, backupspath = string.Empty });
            context.SaveChanges();
        }
    }
}

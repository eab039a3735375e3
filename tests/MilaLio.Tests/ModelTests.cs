/*
 * Checks the Entity Framework model of CsbehereDbContext with no database server, relying on the
 * module initializer in OfflineModel. Some tests export the model as EDMX text. Others ask a query
 * for its SQL text. Another builds controllers in memory to check how CloneFrom merges door rights
 * and how the change tracker treats rights taken out of a collection.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using CSBeHereEFModel;
using Lantavex.Entity;
using Xunit;

namespace MilaLio.Tests
{
    public class ModelTests
    {
        [Fact]
        public void SchemaHasTheGlobalsTableTheBackupReadsAndCascadesOnlyToParts()
        {
            // EdmxWriter writes the whole model as one XML document, so the assertions below
            // search plain text.
            var edmx = new StringWriter();
            using (var ctx = new CsbehereDbContext())
            using (var w = XmlWriter.Create(edmx))
                EdmxWriter.WriteEdmx(ctx, w);

            var x = edmx.ToString();
            Assert.Contains("EntitySet Name=\"csbehereglobal\" EntityType=\"Self.csbehereglobal\" Schema=\"dbo\" Table=\"csbehereglobals\"", x);
            Assert.Contains("Property Name=\"backupspath\"", x);
            Assert.Contains("Property Name=\"dbversion\" Type=\"int\" Nullable=\"false\"", x);

            var ssdl = x.Substring(x.IndexOf("<StorageModels"));
            // Only text from the storage models onward is searched. The negative lookahead stops
            // each match at the association's closing tag, and Singleline lets the dot cross line
            // breaks, so a Cascade in a later association cannot make this one pass.
            bool Cascades(string association) => Regex.IsMatch(ssdl, $"<Association Name=\"{association}\">((?!</Association>).)*Cascade", RegexOptions.Singleline);
            // Deletes cascade to owned parts: transformations, areas and keys. The three links
            // between separate entities carry no cascade.
            Assert.True(Cascades("worktimerounding_activityxforms"));
            Assert.True(Cascades("zone_areas_Source"));
            Assert.True(Cascades("person_personkeys"));
            Assert.False(Cascades("team_worktimerounding"));
            Assert.False(Cascades("person_team"));
            Assert.False(Cascades("vacation_activity"));
        }

        [Fact]
        public void CombinedKeyComparersSelectExactlyTheirRowsAndTranslateToSql()
        {
            // OrElse joins two key-comparer expressions into one predicate, which is compiled for
            // in-memory filtering and also handed to EF.
            var pred = new zone { zoneid = 3 }.GetKeyComparer().OrElse(new zone { zoneid = 5 }.GetKeyComparer());

            var zones = Enumerable.Range(1, 6).Select(i => new zone { zoneid = i });
            Assert.Equal(new[] { 3, 5 }, zones.Where(pred.Compile()).Select(z => z.zoneid));
            // ToString gives the SQL without running it; EF folds the two zoneid tests into one IN
            // list with two parameters.
            using (var ctx = new CsbehereDbContext())
                Assert.Contains("WHERE [Extent1].[zoneid] IN (@p__linq__0,@p__linq__1)", ctx.Set<zone>().Where(pred).ToString());
        }

        [Fact]
        public void CloneFromTakesOverSettingsAndDoorRightsAndARemovedRightIsDeleted()
        {
            var porter = new role { roleid = 1 };
            var guard = new role { roleid = 2 };
            var cleaner = new role { roleid = 3 };
            var schedule = new weekschedule { weekscheduleid = 7 };
            var source = new controller { controllerid = 1, name = "A", reportmissingsdemail = "@", reportnotresponding = true, weekschedule = schedule };
            source.rolecontrollers.Add(new rolecontroller { roleid = 1, role = porter, canOpenDoor = true });
            source.rolecontrollers.Add(new rolecontroller { roleid = 2, role = guard, canOpenDoor = false });
            var target = new controller { controllerid = 2, name = "B" };
            target.rolecontrollers.Add(new rolecontroller { roleid = 2, role = guard, canOpenDoor = true });
            target.rolecontrollers.Add(new rolecontroller { roleid = 3, role = cleaner, canOpenDoor = true });

            target.CloneFrom(source);

            Assert.Equal("B", target.name);
            Assert.Equal("@", target.reportmissingsdemail);
            Assert.True(target.reportnotresponding);
            Assert.Same(schedule, target.weekschedule);
            // Rights merge by roleid. Role 1 is added from the source. Role 2 takes the source's
            // false. Role 3, absent from the source, is kept but set to false rather than removed.
            Assert.Equal(new[] { (1, true), (2, false), (3, false) },
                target.rolecontrollers.OrderBy(rc => rc.roleid).Select(rc => (rc.roleid, rc.canOpenDoor)));
            Assert.Same(target, target.rolecontrollers.Single(rc => rc.roleid == 1).controller);

            // A right taken away is deleted; one added and taken away again is never inserted.
            using (var ctx = new CsbehereDbContext())
            {
                var c = new controller { controllerid = 3 };
                var removed = new rolecontroller { controllerid = 3, roleid = 1, role = porter };
                c.rolecontrollers.Add(removed);
                ctx.controllers.Attach(c);
                var added = new rolecontroller { roleid = 2, role = guard, canOpenDoor = true };
                c.rolecontrollers.Add(added);
                // Without this first call, added would never be tracked as Added, and the Detached
                // result would not show that a tracked insert is dropped.
                ctx.ChangeTracker.DetectChanges();
                c.rolecontrollers.Remove(removed);
                c.rolecontrollers.Remove(added);
                ctx.ChangeTracker.DetectChanges();
                Assert.Equal((EntityState.Deleted, EntityState.Detached), (ctx.Entry(removed).State, ctx.Entry(added).State));
            }
        }

        [Fact]
        public void APersonsTeamIsMappedOnTeamid()
        {
            // Selecting team.name forces a join, and the ON clause shows the navigation uses
            // teamid on both sides.
            using (var ctx = new CsbehereDbContext())
                Assert.Contains("ON [Extent1].[teamid] = [Extent2].[teamid]", ctx.persons.Select(p => p.team.name).ToString());
        }
    }
}

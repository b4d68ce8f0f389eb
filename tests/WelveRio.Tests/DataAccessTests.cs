/*
 * Runs the same raw SQL checks on PostgreSQL and MariaDB: the abstract class holds the executor
 * test, and xUnit runs it once for each derived class, which supplies its engine's IQueryExecutor
 * and a Dialect that rewrites PostgreSQL quoting. Each derived class also runs one Entity
 * Framework test over its own context, whose entity sets follow that engine's naming. The counts
 * and ids the tests expect come from the seeded data, so a test that adds a row removes it again
 * before it ends. Taking the engine's fixture in the constructor makes xUnit prepare that database
 * before the class runs.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using WelveRio.Models.IRepositoryHelpers;
using WelveRio.Models.ModelContexts.MySQLContext;
using WelveRio.Models.ModelContexts.PostgreSQLContext;
using WelveRio.Models.Repository;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// The data access the jobs rest on, on the EQQuery the install scripts make: Entity Framework
    /// queries through the back end's own contexts (one of each kind of query tree) and the query
    /// executor's parameters, paging and mapping. Each database's class takes its engine's fixture.
    /// </summary>
    public abstract class DataAccessTests
    {
        protected abstract IQueryExecutor Executor { get; }

        /// <summary>The SQL below quotes names as PostgreSQL does; MariaDB quotes them with backticks.</summary>
        protected abstract string Dialect(string sql);

        [Fact]
        public void Executor_binds_parameters_pages_and_maps_rows()
        {
            // A value that would end the statement if it were pasted into the SQL.
            const string hostile = "Robert'); DELETE FROM \"tQQStatus\"; --";
            // The text goes in as the @p1 parameter; one row affected means it was stored as a
            // value.
            Assert.Equal(1, Executor.ExecuteNonQuery(Dialect("INSERT INTO \"tQQStatus\" (\"StatusId\", \"StatusDescription\") VALUES (@p0, @p1)"), 9001, hostile));
            try
            {
                // Reading back the exact text proves the quote and semicolon were never part of
                // the statement.
                Assert.Equal(hostile, Executor.ExecuteRawQuery<string>(Dialect("SELECT \"StatusDescription\" FROM \"tQQStatus\" WHERE \"StatusId\" = @p0"), 9001).Single());
                // Six seeded rows plus the one just inserted; the same count is read as int here
                // and as long after the delete, so the executor converts the scalar to the type
                // asked for.
                Assert.Equal(7, Executor.ExecuteRawQuery<int>(Dialect("SELECT COUNT(*) FROM \"tQQStatus\"")).Single());

                // Paging by parameters, rows mapped by column name onto a class's properties.
                List<tQQStatus> page = Executor.ExecuteRawQuery<tQQStatus>(
                    Dialect("SELECT \"StatusId\", \"StatusDescription\" FROM \"tQQStatus\" WHERE \"StatusId\" > @p0 ORDER BY \"StatusId\" LIMIT @p1 OFFSET @p2"), 1, 2, 1);
                // Ids above 1 in ascending order, the first skipped (OFFSET 1) and the next two
                // taken (LIMIT 2), give 4 and 128.
                Assert.Equal(new[] { 4, 128 }, page.Select(s => s.StatusId));
                Assert.Equal("Active", page[1].StatusDescription);
            }
            finally
            {
                // In finally so the row goes even when an assert fails; matching on the text as a
                // parameter also removes exactly the one row.
                Assert.Equal(1, Executor.ExecuteNonQuery(Dialect("DELETE FROM \"tQQStatus\" WHERE \"StatusDescription\" = @p0"), hostile));
            }
            // Back to the six seeded rows.
            Assert.Equal(6, Executor.ExecuteRawQuery<long>(Dialect("SELECT COUNT(*) FROM \"tQQStatus\"")).Single());
        }
    }

    [Collection("Databases")]
    public class PostgreSqlDataAccessTests : DataAccessTests, IClassFixture<JobFixture>
    {
        /// <summary>
        /// Only the fixture's creation matters here; the tests reach the database through their own
        /// contexts and executors.
        /// </summary>
        public PostgreSqlDataAccessTests(JobFixture fixture)
        {
        }

        protected override IQueryExecutor Executor { get; } = new QueryExecutorPostgreSQL();

        /// <summary>
        /// The SQL is already written in PostgreSQL's quoting.
        /// </summary>
        protected override string Dialect(string sql) => sql;

        [Fact]
        public void Entity_queries_of_each_kind_return_what_the_data_holds()
        {
            using (var db = new PostgreSQLEQQueryEntities())
            {
                // Ids of 2 or more, largest first: skipping the largest and taking two leaves 256
                // and 128.
                Assert.Equal(new[] { 256, 128 }, db.tQQStatuses.Where(s => s.StatusId >= 2).OrderByDescending(s => s.StatusId).Skip(1).Take(2).Select(s => s.StatusId).ToList());
                Assert.Equal("PELRIMEXDemo", (from u in db.tQQAspNetUsers join d in db.tQQDatabases on u.DatabaseId equals d.DatabaseId where u.UserName == "admin" select d.Database).Single());
                // A grouped count, turned into a dictionary on the client; Otp has seven settings
                // and BackgroundJob one.
                var perCategory = db.tQQAppSettings.GroupBy(a => a.Category).Select(g => new { g.Key, Count = g.Count() }).ToDictionary(g => g.Key, g => g.Count);
                Assert.Equal(7, perCategory["Otp"]);
                Assert.Equal(1, perCategory["BackgroundJob"]);
                var wanted = new List<int> { 1, 4, 999 };
                // Contains on a local list becomes a list of constants in the SQL; 999 is absent,
                // so only 1 and 4 come back.
                Assert.Equal(new[] { 1, 4 }, db.tQQStatuses.Where(s => wanted.Contains(s.StatusId)).OrderBy(s => s.StatusId).Select(s => s.StatusId).ToArray());
                Assert.True(db.tQQAspNetUsers.Any(u => u.Id == JobFixture.AdministratorId));
                Assert.False(db.tQQStatuses.Any(s => s.StatusId == 999));
                // StartsWith and Contains must translate to SQL pattern matching, and exactly one
                // key matches both.
                Assert.Equal("Otp:MaxAttempts", db.tQQAppSettings.Where(a => a.SettingKey.StartsWith("Otp:") && a.SettingKey.Contains("Max")).Select(a => a.SettingKey).Single());
                // ToLower and ToUpper run in the database, so "PELRIMEXDemo" is matched by "demo"
                // and returned as "PELRIMEXDEMO".
                Assert.Equal("PELRIMEXDEMO", db.tQQDatabases.Where(d => d.Database.ToLower().EndsWith("demo")).Select(d => d.Database.ToUpper()).Single());

                // Include loads the navigation in the same query, in both directions of the user
                // to database relation.
                Assert.Equal("PELRIMEXDemo", db.tQQAspNetUsers.Include(u => u.tQQDatabase).Single(u => u.UserName == "admin").tQQDatabase.Database);
                Assert.Contains(db.tQQDatabases.Include(d => d.tQQAspNetUsers).Single(d => d.DatabaseId == 1).tQQAspNetUsers, u => u.UserName == "admin");

                var setting = new Models.ModelContexts.PostgreSQLContext.tQQAppSetting { SettingKey = "Tests:DataAccess", SettingValue = "one", Category = "Tests" };
                db.tQQAppSettings.Add(setting);
                db.SaveChanges();
                // SaveChanges writes the store-generated key back into the entity.
                Assert.True(setting.Id > 17, "store-generated key returned: " + setting.Id);
                setting.SettingValue = "two";
                db.SaveChanges();
                using (var other = new PostgreSQLEQQueryEntities())
                {
                    // A second context reads from the database, not from the first context's
                    // cache, so this proves the update was written.
                    Assert.Equal("two", other.tQQAppSettings.Single(a => a.Id == setting.Id).SettingValue);
                }
                db.tQQAppSettings.Remove(setting);
                db.SaveChanges();
                // The Tests category is empty again once the row is removed.
                Assert.False(db.tQQAppSettings.Any(a => a.Category == "Tests"));
            }
        }
    }

    [Collection("Databases")]
    public class MariaDbDataAccessTests : DataAccessTests, IClassFixture<MariaDbFixture>
    {
        public MariaDbDataAccessTests(MariaDbFixture fixture)
        {
        }

        protected override IQueryExecutor Executor { get; } = new QueryExecutorMySQL();

        /// <summary>
        /// Turns every double quote into a backtick, so "tQQStatus" becomes `tQQStatus`; the text
        /// bound as a parameter is not touched.
        /// </summary>
        protected override string Dialect(string sql) => sql.Replace('"', '`');

        [Fact]
        public void Entity_queries_of_each_kind_return_what_the_data_holds()
        {
            // The same queries as the PostgreSQL test, over a context whose entity sets and
            // navigations are named in lower case.
            using (var db = new MySQLEQQueryEntities())
            {
                Assert.Equal(new[] { 256, 128 }, db.tqqstatus.Where(s => s.StatusId >= 2).OrderByDescending(s => s.StatusId).Skip(1).Take(2).Select(s => s.StatusId).ToList());
                Assert.Equal("PELRIMEXDemo", (from u in db.tqqaspnetusers join d in db.tqqdatabases on u.DatabaseId equals d.DatabaseId where u.UserName == "admin" select d.Database).Single());
                var perCategory = db.tqqappsettings.GroupBy(a => a.Category).Select(g => new { g.Key, Count = g.Count() }).ToDictionary(g => g.Key, g => g.Count);
                Assert.Equal(7, perCategory["Otp"]);
                Assert.Equal(1, perCategory["BackgroundJob"]);
                var wanted = new List<int> { 1, 4, 999 };
                Assert.Equal(new[] { 1, 4 }, db.tqqstatus.Where(s => wanted.Contains(s.StatusId)).OrderBy(s => s.StatusId).Select(s => s.StatusId).ToArray());
                Assert.True(db.tqqaspnetusers.Any(u => u.Id == JobFixture.AdministratorId));
                Assert.False(db.tqqstatus.Any(s => s.StatusId == 999));
                Assert.Equal("Otp:MaxAttempts", db.tqqappsettings.Where(a => a.SettingKey.StartsWith("Otp:") && a.SettingKey.Contains("Max")).Select(a => a.SettingKey).Single());
                Assert.Equal("PELRIMEXDEMO", db.tqqdatabases.Where(d => d.Database.ToLower().EndsWith("demo")).Select(d => d.Database.ToUpper()).Single());

                Assert.Equal("PELRIMEXDemo", db.tqqaspnetusers.Include(u => u.tqqdatabase).Single(u => u.UserName == "admin").tqqdatabase.Database);
                Assert.Contains(db.tqqdatabases.Include(d => d.tqqaspnetusers).Single(d => d.DatabaseId == 1).tqqaspnetusers, u => u.UserName == "admin");

                var setting = new tqqappsetting { SettingKey = "Tests:DataAccess", SettingValue = "one", Category = "Tests" };
                db.tqqappsettings.Add(setting);
                db.SaveChanges();
                // The store-generated id must come back through MariaDB's provider as well.
                Assert.True(setting.Id > 17, "store-generated key returned: " + setting.Id);
                setting.SettingValue = "two";
                db.SaveChanges();
                using (var other = new MySQLEQQueryEntities())
                {
                    Assert.Equal("two", other.tqqappsettings.Single(a => a.Id == setting.Id).SettingValue);
                }
                db.tqqappsettings.Remove(setting);
                db.SaveChanges();
                // The row is gone again, so the seeded data stays as the other tests expect.
                Assert.False(db.tqqappsettings.Any(a => a.Category == "Tests"));
            }
        }
    }
}

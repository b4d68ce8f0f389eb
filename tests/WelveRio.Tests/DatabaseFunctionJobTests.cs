/*
 * Drives the back end's database and function endpoints through the shared JobFixture and checks
 * their effects directly in PostgreSQL. Sql connects as the administrator to a named database, or
 * as the back end's own login on its EQQuery connection string when the database is null. Refusal
 * and NewDatabase shape the requests for the rule tests, and Script builds the function scripts to
 * import. Most tests create their own databases, rows and functions and remove them again, because
 * the fixture's EQQuery is shared by all tests in the class. The "Databases" collection keeps this
 * class from running in parallel with other classes in that collection.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// B9 (Database/*: client databases linked into EQQuery through postgres_fdw) and B10
    /// (ManageFunction/*) through the back end's pipeline on the PostgreSQL EQQuery of the install
    /// scripts. The licence check stays in force: a database is registered inactive, as no licence
    /// allows another active one.
    /// </summary>
    [Collection("Databases")]
    public class DatabaseFunctionJobTests : IClassFixture<JobFixture>
    {
        /// <summary>
        /// The host and port of the private instance, sent as ServerInstance. The same address is
        /// written out in Sql's connection string.
        /// </summary>
        private const string Server = "127.0.0.1:54329";
        private readonly JobFixture fixture;

        public DatabaseFunctionJobTests(JobFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>The administrator login of the private PostgreSQL instance (scripts/start-databases.sh).</summary>
        private static (string User, string Password) Administrator()
        {
            // The env file holds NAME=value lines. Each is split at its first '=' and its value
            // stripped of single quotes, so NAME='value' gives NAME → value. Lines without '=' are
            // skipped, and a repeated name makes ToDictionary throw.
            string dir = Environment.GetEnvironmentVariable("PELRIMEX_DB_DIR") ?? "/tmp/pelrimex-db";
            var env = File.ReadAllLines(Path.Combine(dir, "env"))
                .Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1].Trim('\''));
            return (env["PELRIMEX_PG_USER"], env["PELRIMEX_PG_PASSWORD"]);
        }

        /// <summary>One statement as the administrator on a database, or as the back end's login on EQQuery.</summary>
        private static object Sql(string database, string sql)
        {
            var (user, password) = Administrator();
            // The configured connection string is read on every call, though it is used only when
            // database is null.
            string login = ConfigurationManager.ConnectionStrings["PostgreSQLEQQueryEntities"].ConnectionString;
            using (var connection = new NpgsqlConnection(database == null ? login : $"Host=127.0.0.1;Port=54329;Username={user};Password={password};Database={database}"))
            {
                connection.Open();
                using (var command = new NpgsqlCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }

        private string Refusal(HttpMethod method, string path, object body)
        {
            // The request carries the fixture's key, so a refusal comes from the endpoint's rules
            // rather than from a missing login.
            HttpResponseMessage response = fixture.Send(method, path, body, fixture.ApiKey);
            Assert.NotEqual(HttpStatusCode.OK, response.StatusCode);
            // The body is returned as text so each caller can look for its own message.
            return response.Content.ReadAsStringAsync().Result;
        }

        /// <summary>
        /// The database is inactive by default because no licence allows another active one.
        /// Passing a different usingServer sends a ServerInstance and UsingServerInstance that
        /// disagree.
        /// </summary>
        private object NewDatabase(string database, bool isActive = false, string usingServer = Server)
        {
            var (user, password) = Administrator();
            return new { ServerInstance = Server, UsingServerInstance = usingServer, Database = database, IsActive = isActive, SQLServerUser = user, SQLServerPassword = password };
        }

        [Fact]
        public void Database_found_on_the_server_registered_and_removed()
        {
            // WITH (FORCE) drops a database left by an earlier run even while connections to it
            // are still open.
            Sql("postgres", "DROP DATABASE IF EXISTS \"ClientSales\" WITH (FORCE)");
            Sql("postgres", "CREATE DATABASE \"ClientSales\"");
            Sql("ClientSales", "CREATE TABLE public.\"tCustomer\" (\"CustomerId\" integer, \"Name\" varchar(40))");
            var (user, password) = Administrator();

            // The listing is built from what is on the server, so the new database must appear
            // with its "public" schema before it is registered.
            JToken available = fixture.SendOk(HttpMethod.Post, "api/v1/Database/GetAvailableDatabases",
                new { ServerInstance = Server, SQLServerUser = user, SQLServerPassword = password });
            Assert.Contains(available, a => (string)a["Database"] == "ClientSales" && (string)a["Schema"] == "public");

            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("ClientSales"))["DatabaseId"];
            JToken database = fixture.SendOk(HttpMethod.Get, $"api/v1/Database/GetSettingDatabase/{id}");
            Assert.Equal("ClientSales", (string)database["Database"]);
            Assert.False((bool)database["IsActive"]);
            // Linked through postgres_fdw and its tables recorded.
            Assert.Equal(1L, Sql("EQQuery", $"SELECT count(*) FROM public.\"tQQTable\" WHERE \"DatabaseId\" = {id} AND \"TableName\" = 'tCustomer'"));
            // The foreign table in the ClientSales_FDW schema reads the empty tCustomer through
            // the link. A count of 0, rather than an error, shows the link works.
            Assert.Equal(0L, Sql(null, "SELECT count(*) FROM \"ClientSales_FDW\".\"tCustomer\""));

            // UsingDatabaseId names a different database than the one changed, so the in-use rule
            // does not apply.
            Assert.True((bool)fixture.SendOk(HttpMethod.Put, "api/v1/Database/UpdateDatabase", new { DatabaseId = id, IsActive = false, UsingDatabaseId = 1 })["IsSuccess"]);
            // A saved query on it (its generated function reads the linked table) goes with it.
            Sql(null, "CREATE FUNCTION public.\"qClientCount\"() RETURNS bigint LANGUAGE sql AS $$ SELECT count(*) FROM \"ClientSales_FDW\".\"tCustomer\" $$");
            Sql(null, "INSERT INTO public.\"tQQSQLExec\" (\"SQLName\", \"SQLCatalog\", \"QuickQueryTypeKey\", \"SQLTypeKey\", \"DropStatement\") VALUES ('Client count', 'ClientSales', 1, 1, 'DROP FUNCTION public.\"qClientCount\"()')");

            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/Database/DeleteDatabase", new { DatabaseId = id, UsingDatabaseId = 1 })["IsSuccess"]);
            Assert.Equal(0L, Sql(null, "SELECT count(*) FROM public.\"tQQSQLExec\" WHERE \"SQLCatalog\" = 'ClientSales'"));
            Assert.Equal(0L, Sql(null, "SELECT count(*) FROM pg_proc WHERE proname = 'qClientCount'"));
            Assert.Equal(0L, Sql("EQQuery", $"SELECT count(*) FROM public.\"tQQTable\" WHERE \"DatabaseId\" = {id}"));
            // Once deleted, the database's settings read back as 404 rather than as an empty
            // object.
            Assert.Equal(HttpStatusCode.NotFound, fixture.Send(HttpMethod.Get, $"api/v1/Database/GetSettingDatabase/{id}", apiKey: fixture.ApiKey).StatusCode);
        }

        [Fact]
        public void Login_screen_lists_and_connection_screen_defaults()
        {
            // Anonymous, as the login screen asks before anyone signs in.
            HttpResponseMessage response = fixture.Send(HttpMethod.Get, "api/v1/Database/GetDatabases?Filters="
                + Uri.EscapeDataString("{\"FieldName\":\"Database\",\"FilterValue\":\"Demo\"}"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Single requires exactly one registered database to match the "Demo" filter.
            JToken demo = JToken.Parse(response.Content.ReadAsStringAsync().Result)["Data"].Single();
            Assert.Equal("PELRIMEXDemo", (string)demo["Database"]);
            // Ordered for a user name: the databases that user signs in to most come first.
            int archive = Convert.ToInt32(Sql(null, "INSERT INTO public.\"tQQDatabase\" (\"ServerInstance\", \"Database\", \"Schema\", \"IsActive\") VALUES ('127.0.0.1:54329', 'ClientArchive', 'public', false) RETURNING \"DatabaseId\""));
            // Two logins to the archive and one to the demo database put the archive first for
            // user "admin" when ordering by UserName.
            Sql(null, $"INSERT INTO public.\"tQQLoginHistory\" (\"UserId\", \"DatabaseId\") VALUES ('{JobFixture.AdministratorId}', {archive}), ('{JobFixture.AdministratorId}', {archive}), ('{JobFixture.AdministratorId}', {(int)demo["DatabaseId"]})");
            response = fixture.Send(HttpMethod.Get, "api/v1/Database/GetDatabases?Order=" + Uri.EscapeDataString("{\"FieldName\":\"UserName\",\"Type\":\"admin\"}"));
            Assert.Equal(new[] { "ClientArchive", "PELRIMEXDemo" }, JToken.Parse(response.Content.ReadAsStringAsync().Result)["Data"].Select(d => (string)d["Database"]).Take(2));
            // Both rows are removed in one command so that later tests see the original database
            // list.
            Sql(null, $"DELETE FROM public.\"tQQLoginHistory\" WHERE \"DatabaseId\" = {archive}; DELETE FROM public.\"tQQDatabase\" WHERE \"DatabaseId\" = {archive}");

            response = fixture.Send(HttpMethod.Get, "api/v1/Database/GetServerInstances");
            Assert.Contains(Server, response.Content.ReadAsStringAsync().Result);

            JToken anonymous = fixture.SendOk(HttpMethod.Get, $"api/v1/Database/GetDatabaseForAnonymous/{(int)demo["DatabaseId"]}");
            Assert.Equal("PELRIMEXDemo", (string)anonymous["Database"]);
            Assert.Equal("root", (string)anonymous["SQLServerUser"]);

            JToken system = fixture.SendOk(HttpMethod.Get, "api/v1/Database/GetDbSystemType");
            Assert.Equal("PostgreSQL", (string)system["ServerType"]);
            Assert.Equal("127.0.0.1", (string)system["DefaultHost"]);

            var (user, password) = Administrator();
            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/Database/MaintainDbPermissions",
                new { DatabaseId = (int)demo["DatabaseId"], SQLServerUser = user, SQLServerPassword = password })["AllPassed"]);
        }

        /// <summary>
        /// Each refusal must leave no row behind. The closing count finds only the demo database
        /// itself: no "PELRIMEXDemo2" row, and no EQQuery row.
        /// </summary>
        [Fact]
        public void Database_registration_rules_refuse()
        {
            // No licence: no further active database.
            Assert.Contains("exceeded license limitation", Refusal(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("PELRIMEXDemo2", isActive: true)));
            // Only databases on the server in use.
            Assert.Contains("You only can access to databases on", Refusal(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("PELRIMEXDemo2", usingServer: "127.0.0.1:5432")));
            // Not the application's own database, not one that is not there, not one registered twice.
            Assert.Contains("core database", Refusal(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("EQQuery")));
            Assert.Contains("does not exist", Refusal(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("NoSuchDatabase")));
            Assert.Contains("already existing", Refusal(HttpMethod.Post, "api/v1/Database/CreateDatabase", NewDatabase("PELRIMEXDemo")));

            int demo = Convert.ToInt32(Sql("EQQuery", "SELECT \"DatabaseId\" FROM public.\"tQQDatabase\" WHERE \"Database\" = 'PELRIMEXDemo'"));
            // UsingDatabaseId equal to DatabaseId marks the database as the one in use, so both
            // deactivating and deleting it are refused.
            Assert.Contains("Cannot deactivate database that you are using", Refusal(HttpMethod.Put, "api/v1/Database/UpdateDatabase", new { DatabaseId = demo, IsActive = false, UsingDatabaseId = demo }));
            Assert.Contains("Cannot delete database that you are using", Refusal(HttpMethod.Post, "api/v1/Database/DeleteDatabase", new { DatabaseId = demo, UsingDatabaseId = demo }));
            Assert.Equal(1L, Sql("EQQuery", "SELECT count(*) FROM public.\"tQQDatabase\" WHERE \"Database\" LIKE 'PELRIMEXDemo%' OR \"Database\" = 'EQQuery'"));
        }
    
        /// <summary>
        /// The script is UTF-8 bytes: a "-- Description:" line, then CREATE OR REPLACE FUNCTION
        /// public.&lt;name&gt;(p_amount numeric, p_rate numeric) with the given return type and
        /// body. Script("fqq_addtax", …) therefore carries the description "fqq_addtax for the
        /// tests", which the import reads back.
        /// </summary>
        private static byte[] Script(string name, string returns, string body) => Encoding.UTF8.GetBytes(
            "-- Description: " + name + " for the tests\n" +
            $"CREATE OR REPLACE FUNCTION public.{name}(p_amount numeric, p_rate numeric)\nRETURNS {returns} LANGUAGE plpgsql AS $$ BEGIN {body} END; $$;");

        [Fact]
        public void Function_imported_listed_updated_and_deleted()
        {
            // The category id is used both to link the function and, under the name "Finance", by
            // the list filter later on.
            int category = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/AddFunctionCategory", new { FunctionCategory = "Finance" })["FunctionCategoryId"];
            byte[] script = Script("fqq_addtax", "numeric", "RETURN p_amount * (1 + p_rate);");

            JToken info = fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/GetImportFunctionInfoFromUploadFile", new { Data = script, IsGlobalFunction = true });
            Assert.Equal("public.fqq_addtax", (string)info["FunctionName"]);
            Assert.Equal("fqq_addtax for the tests", (string)info["FunctionDescr"]);

            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = script, IsGlobalFunction = true, FunctionDescr = "adds the tax", FunctionCategoryIds = new[] { category } })["FunctionId"];
            // 100 × (1 + 0.25) = 125. numeric comes back as decimal, hence 125m.
            Assert.Equal(125m, Sql(null, "SELECT public.fqq_addtax(100, 0.25)"));
            // The import also saves the script as a file in the folder named by the
            // Control:SavedSQLObjectsFolderPath setting, its name starting with the function name
            // and a space.
            string folder = (string)Sql(null, "SELECT \"SettingValue\" FROM public.\"tQQAppSettings\" WHERE \"SettingKey\" = 'Control:SavedSQLObjectsFolderPath'");
            Assert.NotEmpty(Directory.GetFiles(folder, "fqq_addtax *.sql"));
            // Keywords are capitalised outside quoted text only.
            int label = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = Script("fqq_label", "text", "RETURN 'rate or fee';"), IsGlobalFunction = true, FunctionCategoryIds = new int[0] })["FunctionId"];
            Assert.Equal("rate or fee", Sql(null, "SELECT public.fqq_label(1, 1)"));
            Assert.True((bool)fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{label}")["IsSuccess"]);

            // Listed with the list screen's filters: name and category, beside an overload of the same name.
            Sql(null, "CREATE FUNCTION public.fqq_addtax(p_amount integer) RETURNS numeric LANGUAGE sql AS $$ SELECT p_amount * 1.0 $$");
            string filters = Uri.EscapeDataString("{\"FieldName\":\"FunctionName\",\"FilterValue\":\"addtax\"},{\"FieldName\":\"FunctionCategory\",\"FilterValue\":\"fin\"}");
            JToken listed = fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetBuiltInFunctions?Filters=" + filters)["Data"].Single();
            Assert.Equal(id, (int)listed["FunctionId"]);
            Assert.Equal("numeric", (string)listed["ReturnType"]);
            Assert.Equal("Finance", (string)listed["Categories"][0]);
            // The overload is dropped again once the listing has been checked.
            Sql(null, "DROP FUNCTION public.fqq_addtax(integer)");
            Assert.Contains("Finance", fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetFunctionCategories").ToString());
            JToken detail = fixture.SendOk(HttpMethod.Get, $"api/v1/ManageFunction/GetDetailImportedFunction/{id}");
            // The arguments come back in declaration order.
            Assert.Equal(new[] { "p_amount", "p_rate" }, detail["FunctionArguments"].Select(a => (string)a["ParameterName"]));
            Assert.Equal(0, (int)fixture.SendOk(HttpMethod.Get, $"api/v1/ManageFunction/GetFunctionUsage/{id}")["TotalUsageCount"]);

            // The new body doubles the rate: 100 × (1 + 2 × 0.25) = 150.
            fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/UpdateImportedFunction", new
            {
                FunctionId = id, IsGlobalFunction = true, IsActive = true, FunctionDescr = "adds twice the tax", FunctionCategoryIds = new[] { category },
                Data = Script("fqq_addtax", "numeric", "RETURN p_amount * (1 + 2 * p_rate);")
            });
            Assert.Equal(150m, Sql(null, "SELECT public.fqq_addtax(100, 0.25)"));
            // Made a database's own function: renamed after the database.
            int demo = Convert.ToInt32(Sql(null, "SELECT \"DatabaseId\" FROM public.\"tQQDatabase\" WHERE \"Database\" = 'PELRIMEXDemo'"));
            // Made the demo database's own function, it is renamed with an underscore and the
            // database's name in lower case, and returned quoted.
            Assert.Equal("public.\"fqq_addtax_pelrimexdemo\"", (string)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/UpdateImportedFunction", new
            {
                FunctionId = id, IsGlobalFunction = false, UsingDatabaseId = demo, IsActive = true, FunctionCategoryIds = new[] { category }
            })["FunctionName"]);
            // The new name is all lower case, so the unquoted call reaches it.
            Assert.Equal(150m, Sql(null, "SELECT public.fqq_addtax_pelrimexdemo(100, 0.25)"));
            // UpdateFunctionStatus answers with a bare boolean rather than an object.
            Assert.True((bool)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/UpdateFunctionStatus", new { FunctionId = id, IsActive = false }));
            Assert.False((bool)fixture.SendOk(HttpMethod.Get, $"api/v1/ManageFunction/GetDetailImportedFunction/{id}")["IsActive"]);

            Assert.True((bool)fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}")["IsSuccess"]);
            // The LIKE pattern covers the original and the renamed names, so none of them may
            // remain.
            Assert.Equal(0L, Sql(null, "SELECT count(*) FROM pg_proc WHERE proname LIKE 'fqq_addtax%'"));
        }

        [Fact]
        public void Function_kept_when_its_replacement_script_fails()
        {
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = Script("fqq_kept", "numeric", "RETURN p_amount + p_rate;"), IsGlobalFunction = true, FunctionCategoryIds = new int[0] })["FunctionId"];
            // The replacement body has a syntax error, so the update must be refused.
            Refusal(HttpMethod.Post, "api/v1/ManageFunction/UpdateImportedFunction", new
            {
                FunctionId = id, IsGlobalFunction = true, IsActive = true, FunctionCategoryIds = new int[0],
                Data = Script("fqq_kept", "numeric", "RETURN p_amount +;")
            });
            // The first body still answers: 1 + 2 = 3, so the failed script did not drop the
            // working function.
            Assert.Equal(3m, Sql(null, "SELECT public.fqq_kept(1, 2)"));
            Assert.True((bool)fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}")["IsSuccess"]);
        }

        [Fact]
        public void Functions_already_in_the_database_scanned_and_imported()
        {
            // The function is created outside the back end, so only the scan can find it.
            Sql(null, "CREATE OR REPLACE FUNCTION public.fqq_scanned(p_value integer) RETURNS integer LANGUAGE sql AS $$ SELECT p_value + 1 $$");
            JToken scanned = fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/ScanExistingFunctions")["DiscoveredFunctions"].Single(f => (string)f["FunctionName"] == "fqq_scanned");
            Assert.Equal("p_value", (string)scanned["Parameters"][0]["ParameterName"]);

            // The scanned Definition is sent back as the function's content.
            JToken imported = fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/BulkImportExistingFunctions", new
            {
                Functions = new[] { new { FunctionName = "fqq_scanned", FunctionContent = (string)scanned["Definition"], IsGlobalFunction = true } }
            });
            Assert.Equal(1, (int)imported["SuccessCount"]);
            // Once imported, the function drops out of the scan's list. It is listed with the
            // category "General" because the import gave none.
            Assert.DoesNotContain("fqq_scanned", fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/ScanExistingFunctions")["DiscoveredFunctions"].ToString());
            Assert.Contains("General", fixture.SendOk(HttpMethod.Get, "api/v1/ManageFunction/GetBuiltInFunctions")["Data"]
                .Single(f => (string)f["FunctionName"] == "fqq_scanned")["Categories"].ToString());
        }

        [Fact]
        public void Function_import_rules_refuse()
        {
            // The demo database's id, used below to make functions that belong to that database.
            int demo = Convert.ToInt32(Sql(null, "SELECT \"DatabaseId\" FROM public.\"tQQDatabase\" WHERE \"Database\" = 'PELRIMEXDemo'"));
            // Only scalar functions.
            Assert.Contains("Only support for scalar functions", Refusal(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = Script("fqq_rows", "SETOF integer", "RETURN NEXT 1;"), IsGlobalFunction = true, FunctionCategoryIds = new int[0] }));

            // A database's own function carries the database's name; a database the user has not is refused.
            byte[] script = Script("fqq_demo", "numeric", "RETURN p_amount;");
            // IsGlobalFunction false with the demo database's id creates the function under the
            // renamed name. SQLCatalog records the database name.
            int id = (int)fixture.SendOk(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = script, IsGlobalFunction = false, UsingDatabaseId = demo, FunctionCategoryIds = new int[0] })["FunctionId"];
            JToken detail = fixture.SendOk(HttpMethod.Get, $"api/v1/ManageFunction/GetDetailImportedFunction/{id}");
            // Unquoted, so named as PostgreSQL folds it: the name recorded is the function's.
            Assert.Equal("public.\"fqq_demo_pelrimexdemo\"", (string)detail["FunctionName"]);
            Assert.Equal(1L, Sql(null, "SELECT count(*) FROM pg_proc WHERE proname = 'fqq_demo_pelrimexdemo'"));
            Assert.Equal("PELRIMEXDemo", (string)detail["SQLCatalog"]);
            // Database id 999 is not registered, so the import is refused.
            Assert.Contains("Database Id is not found", Refusal(HttpMethod.Post, "api/v1/ManageFunction/CreateImportedFunction",
                new { Data = script, IsGlobalFunction = false, UsingDatabaseId = 999, FunctionCategoryIds = new int[0] }));

            // A function in use is neither changed nor deleted.
            Sql(null, $"INSERT INTO public.\"tQQSQLFunctionRelation\" (\"FunctionId\") VALUES ({id})");
            Assert.Contains("currently in use", Refusal(HttpMethod.Post, "api/v1/ManageFunction/UpdateFunctionStatus", new { FunctionId = id, IsActive = false }));
            JToken deleted = fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}");
            Assert.False((bool)deleted["CanDelete"]);
            Assert.Equal(1, (int)deleted["UsageCount"]);
            // With the relation row gone, the same delete succeeds and the function is dropped
            // from pg_proc.
            Sql(null, $"DELETE FROM public.\"tQQSQLFunctionRelation\" WHERE \"FunctionId\" = {id}");
            Assert.True((bool)fixture.SendOk(HttpMethod.Delete, $"api/v1/ManageFunction/DeleteImportedFunction/{id}")["IsSuccess"]);
            Assert.Equal(0L, Sql(null, "SELECT count(*) FROM pg_proc WHERE proname = 'fqq_demo_pelrimexdemo'"));
        }
    }
}

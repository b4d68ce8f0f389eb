using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Xunit;

namespace ValraRia.Tests
{
    /// <summary>
    /// SQL Server cannot run here: its scripts are checked to be T-SQL that parses, batch by batch as each
    /// caller sends them (the installer splits on GO lines like SQLServerConnector.ExecuteNonQueryWithGoCommand;
    /// the licence utility sends each After Restore Databases file as one batch).
    /// </summary>
    public class SqlServerScriptTests
    {
        private static readonly Regex GoLine = new Regex("\\r{0,1}\\nGO\\r{0,1}\\n{0,1}", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        internal static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "003_PELRIMEXUtility")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        private static void AssertParses(string file, string batch)
        {
            new TSql160Parser(true).Parse(new StringReader(batch), out var errors);
            Assert.True(errors.Count == 0, file + ": " + string.Join("; ", errors.Select(e => $"line {e.Line}: {e.Message}")));
        }

        [Fact]
        public void Installer_and_utility_SQL_Server_scripts_parse()
        {
            string root = RepositoryRoot();
            string[] installer = Directory.GetFiles(Path.Combine(root, "001_ValraRia", "src", "InstallPackage", "2_SQLServer"), "*.sql", SearchOption.AllDirectories);
            string[] utility = Directory.GetFiles(Path.Combine(root, "003_PELRIMEXUtility", "src", "PELRIMEXUtility", "Scripts", "AfterRestoreDatabase"), "*.sql");
            Assert.NotEmpty(installer);
            Assert.Equal(4, utility.Length);

            foreach (string file in installer)
            {
                foreach (string batch in GoLine.Split(File.ReadAllText(file)).Where(b => b != string.Empty))
                {
                    AssertParses(file, batch);
                }
            }
            foreach (string file in utility)
            {
                AssertParses(file, File.ReadAllText(file));
            }
        }
    }
}

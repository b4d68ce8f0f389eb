/*
 * Runs each dialect's function parser on one CREATE FUNCTION script and checks the qualified name,
 * the quoting flag, the parameter list and the call signature it reports, and that broken or
 * function-less scripts leave entries in ErrorMsgs. It then checks that SecureData decrypts only
 * with the pass phrase that encrypted, and that an API key hash verifies only its own secret.
 */
using System.Linq;
using System.Security.Cryptography;
using WelveRio.Helpers;
using Xunit;

namespace WelveRio.Tests
{
    /// <summary>
    /// The script parsers of the Manage Function job (B10), one statement of each dialect, and the
    /// encryption the account links and API keys rest on.
    /// </summary>
    public class FunctionParserTests
    {
        [Fact]
        public void PostgreSQL_reads_quoted_name_inputs_and_defaults()
        {
            // The script also holds a leading SQL comment, an IN keyword, an OUT parameter and a
            // dollar-quoted body, so the assertions below show the parser keeps only the input
            // parameters and drops the IN prefix.
            var result = new PostgreSQLFunctionParser(
                "-- converts\nCREATE OR REPLACE FUNCTION public.\"fQQ_Convert\"(p_amount numeric(18,6), IN p_rate double precision DEFAULT 1, OUT res numeric)\n" +
                "RETURNS numeric LANGUAGE plpgsql AS $$ BEGIN RETURN p_amount * p_rate; END; $$;").result;

            Assert.Empty(result.ErrorMsgs);
            Assert.Equal("public.fQQ_Convert", result.TechnicalImportedFunctionName);
            Assert.True(result.HasQuotes);
            Assert.Equal(new[] { "p_amount", "p_rate" }, result.FunctionArguments.Select(a => a.ParameterName));
            // ParameterOrder counts from 1 in the order the inputs appear.
            Assert.Equal(new[] { 1, 2 }, result.FunctionArguments.Select(a => a.ParameterOrder));
            Assert.Equal("double precision", result.FunctionArguments[1].DataType);
            // The DEFAULT clause is what makes p_rate optional, while p_amount stays required.
            Assert.False(result.FunctionArguments[1].IsRequired);
            // The signature keeps the quoted name without its schema and writes each input as a
            // colon-prefixed name.
            Assert.Equal("\"fQQ_Convert\"(:p_amount, :p_rate)", result.FunctionSignature);
        }

        [Fact]
        public void MySQL_reads_backticked_name_after_definer()
        {
            var result = new MySQLFunctionParser(
                "DELIMITER $$\nCREATE DEFINER=`root`@`%` FUNCTION `fQQ_Convert`(amount DECIMAL(18,6), currency VARCHAR(255)) RETURNS decimal(18,6)\n" +
                "DETERMINISTIC\nBEGIN RETURN amount; END$$\nDELIMITER ;").result;

            Assert.Empty(result.ErrorMsgs);
            Assert.Equal("fQQ_Convert", result.TechnicalImportedFunctionName);
            Assert.True(result.HasBacktick);
            // Data types come back as written, keeping their case and their precision or length.
            Assert.Equal(new[] { "DECIMAL(18,6)", "VARCHAR(255)" }, result.FunctionArguments.Select(a => a.DataType));
        }

        [Fact]
        public void MSSQL_reads_parameters_and_reports_syntax_errors()
        {
            var result = new MSSQLFunctionParser(
                "CREATE FUNCTION dbo.fQQ_Convert(@amount decimal(18,6), @fromCurrency nvarchar(255) = N'USD')\n" +
                "RETURNS decimal(18,6)\nAS\nBEGIN\n RETURN @amount;\nEND\nGO").result;

            Assert.Empty(result.ErrorMsgs);
            Assert.Equal("dbo.fQQ_Convert", result.TechnicalImportedFunctionName);
            // Unlike the PostgreSQL case, the schema stays in the signature, and each leading @
            // becomes ':'.
            Assert.Equal("dbo.fQQ_Convert(:amount, :fromCurrency)", result.FunctionSignature);
            Assert.False(result.FunctionArguments[1].IsRequired);

            // The parameter list is never closed, which is the syntax error reported here.
            Assert.NotEmpty(new MSSQLFunctionParser("CREATE FUNCTION dbo.broken(@a int RETURNS int AS BEGIN RETURN 1 END").result.ErrorMsgs);
        }

        [Fact]
        public void A_script_without_a_function_is_refused()
        {
            Assert.NotEmpty(new PostgreSQLFunctionParser("SELECT 1;").result.ErrorMsgs);
            Assert.NotEmpty(new MySQLFunctionParser("SELECT 1;").result.ErrorMsgs);
        }
    }

    public class EncryptionTests
    {
        [Fact]
        public void SecureData_round_trip_only_with_the_same_pass_phrase()
        {
            string encrypted = SecureData.Encrypt("00000000-0000-0000-0000-000000000001", "pass phrase of any length");

            Assert.Equal("00000000-0000-0000-0000-000000000001", SecureData.Decrypt(encrypted, "pass phrase of any length"));
            // Encrypting the same text twice gives two different results, so equal ciphertexts
            // can't be used to spot equal plaintexts.
            Assert.NotEqual(encrypted, SecureData.Encrypt("00000000-0000-0000-0000-000000000001", "pass phrase of any length"));
            // A wrong pass phrase throws rather than returning altered text.
            Assert.Throws<CryptographicException>(() => SecureData.Decrypt(encrypted, "another pass phrase"));
        }

        [Fact]
        public void ApiKey_hash_verifies_only_its_secret()
        {
            string hash = ApiKeyHashHelper.Hash("secret-part-of-the-key");

            Assert.True(ApiKeyHashHelper.Verify(hash, "secret-part-of-the-key"));
            // One changed character is enough to fail verification.
            Assert.False(ApiKeyHashHelper.Verify(hash, "secret-part-of-the-kez"));
        }
    }
}

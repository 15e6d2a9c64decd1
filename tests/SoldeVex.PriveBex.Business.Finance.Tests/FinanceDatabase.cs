/*
 * Builds the shared test database from the db scripts and gives the finance tests helpers to run
 * SQL, read results and shape save input. xUnit creates one FinanceDatabase through
 * FinanceDatabaseCollection, and every test class in that collection then works on the same rows.
 * The tests run one at a time because the assembly turns off parallel runs. Run, Query, Scalar and
 * Amount each open a fresh DbAccess and fail the calling test when error text comes back.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SoldeVex.PriveBex.Data.Core;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SoldeVex.PriveBex.Business.Finance.Tests
{
    // One database for all tests, built from db/ as a host builds it, with a signed-in user.
    public sealed class FinanceDatabase
    {
        public const string Company = "PBX1";
        public const string Token = "token-of-tester";

        public FinanceDatabase()
        {
            // RegisterFactory replaces an earlier registration under the same name, so building
            // the fixture again in one process does not fail.
            System.Data.Common.DbProviderFactories.RegisterFactory("SqlServerStandIn", SqlServerStandInFactory.Instance);
            DataConfigSection config = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            // Drops the file from an earlier run so schema.sql creates every table afresh;
            // File.Delete does nothing when no such file exists.
            File.Delete(config.Database + ".db");
            string root = AppContext.BaseDirectory;
            // Walks up from the output folder to the first folder that holds db; if there is none
            // up to the root, GetDirectoryName yields null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "db")))
            {
                // The trim matters: for "/r/bin/Debug/" GetDirectoryName returns "/r/bin/Debug"
                // itself, while "/r/bin/Debug" gives "/r/bin".
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            foreach (string script in new[] { "schema.sql", "data.sql" })
            {
                // Splits on lines holding only GO, so each batch runs as one command; schema.sql
                // goes first so data.sql finds its tables.
                foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(root, "db", script)), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    // Skips whitespace-only pieces, such as the text after a trailing GO.
                    if (batch.Trim().Length > 0)
                    {
                        Run(batch);
                    }
                }
            }
            // Ties Token to user tester with language EN; JobTests reads tester back as CreateBy
            // and UserName.
            Run("INSERT INTO PCMBSUSERTOKEN (Token, UserName, LangId) VALUES (@p0, 'tester', 'EN')", Token);
        }

        /// <summary>
        /// Each call builds a new DbAccess from the current config section.
        /// </summary>
        private static DbAccess Access()
        {
            DataConfigSection config = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            return new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);
        }

        public static void Run(string sql, params object[] values)
        {
            string error = string.Empty;
            DbParameter[] none = new DbParameter[0];
            // No output parameters are expected, so an empty array goes in by ref.
            Access().ExecuteNonQuery(Parameters(values), ref none, true, sql, ref error);
            Assert.Equal(string.Empty, error);
        }

        public static List<Dictionary<string, object>> Query(string sql, params object[] values)
        {
            string error = string.Empty;
            DbParameter[] none = new DbParameter[0];
            List<Dictionary<string, object>> rows = (List<Dictionary<string, object>>)Access().ExecuteToDictionary(Parameters(values), ref none, sql, ref error);
            Assert.Equal(string.Empty, error);
            return rows;
        }

        public static string Scalar(string sql, params object[] values)
        {
            // Single fails the test unless exactly one row matches, and the first column's value
            // is turned into text, so a COUNT(*) reads as "2".
            return Query(sql, values).Single().Values.First().ToString();
        }

        public static decimal Amount(string sql, params object[] values)
        {
            // Goes through the text form from Scalar, so the column must hold something
            // Convert.ToDecimal can read.
            return Convert.ToDecimal(Scalar(sql, values));
        }

        private static DbParameter[] Parameters(object[] values)
        {
            // Names parameters by position: Run(sql, "PBX1", "110000") binds @p0 to "PBX1" and @p1
            // to "110000".
            return values.Select((v, i) => new DbParameter("@p" + i, v)).ToArray();
        }

        public static Dictionary<string, object> Header(string docType, string year, string period, string docStatus, string postingDate = null)
        {
            // DocNo is left empty for the save to fill, and DocDate and the default PostingDate
            // use day 15, so ("2026", "04") gives "20260415".
            return new Dictionary<string, object>
            {
                { "DocNo", "" }, { "DocType", docType }, { "DocDate", year + period + "15" }, { "DocStatus", docStatus },
                { "Description", "Test " + docType }, { "FiscalYear", year }, { "FiscalPeriod", period }, { "CompanyID", Company },
                { "BusinessUnit", "BU01" }, { "PostingDate", postingDate ?? year + period + "15" }, { "Curency", "IDR" },
                { "ProcessID", "" }, { "TransTypeRef", "" }, { "InvoiceNumber", "" }, { "FakturFlag", "0" }, { "FakturNumber", "" },
                { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
            };
        }

        // Journal lines as the hosts send them: one dictionary a line, keyed by the item table. Positive is debit.
        public static List<Dictionary<string, object>> Lines(string year, string period, params (string GlAccount, decimal Amount)[] lines)
        {
            // A zero amount still gets DKFlag C with both amounts 0. ("410000", -700m) gives C,
            // AmountCredit 700 and AmountDebet 0, and the company-currency amounts equal the
            // transaction amounts.
            return lines.Select(l => new Dictionary<string, object>
            {
                {
                    "PTRFINANCEITEM", new Dictionary<string, object>
                    {
                        { "DocNo", "" }, { "DocItemID", "" }, { "FlagCrud", "I" }, { "FiscalYear", year }, { "FiscalPeriod", period },
                        { "CompanyID", Company }, { "BusinessUnit", "BU01" }, { "CostCenter", "CC01" }, { "DKFlag", l.Amount > 0 ? "D" : "C" },
                        { "GLAccountID", l.GlAccount }, { "Currency", "IDR" }, { "CompanyCurrency", "IDR" }, { "SubLedgerType", "" },
                        { "SubLedgerID", "" }, { "ItemStatus", "0" }, { "RefDocID", "" },
                        { "AmountDebet", Math.Max(l.Amount, 0) }, { "AmountCredit", Math.Max(-l.Amount, 0) },
                        { "AmountDebetCompCurr", Math.Max(l.Amount, 0) }, { "AmountCreditCompCurr", Math.Max(-l.Amount, 0) },
                        { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
                    }
                }
            }).ToList();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Finance database")] receive this one fixture, created
    /// before their first test.
    /// </summary>
    [CollectionDefinition("Finance database")]
    public sealed class FinanceDatabaseCollection : ICollectionFixture<FinanceDatabase>
    {
    }
}

/*
 * Data flows from the SolreraDataAccess section into one DbAccess, which runs the schema and data
 * scripts batch by batch, inserts the session row and runs the report queries, while the finance
 * work goes through SysCore with the session token. Each SysCore call fills a fresh SolreraMessage
 * by ref, and Report prints it. Run and Print both turn DbAccess's ref error string into
 * behaviour: Run throws when it is non-empty, and Print simply prints no rows. The save fills
 * docNo by ref, and the posting query then selects by that number.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using DbProviderFactories = System.Data.Common.DbProviderFactories;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SoldeVex.PriveBex.Business.Finance;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SqlServerStandIn;

namespace FinanceExample
{
    // Plays the service host: registers the database provider, builds the database, signs a user in,
    // then opens a period, saves and posts a GL journal and closes the period through SysCore.
    public static class Program
    {
        /// <summary>
        /// Company, fiscal year and period used by the header, every journal line and the final
        /// queries; Year + Period + "15" gives the document date "20260315" in yyyyMMdd form.
        /// </summary>
        private const string Company = "PBX1";
        private const string Year = "2026";
        private const string Period = "03";

        public static int Main()
        {
            // This must come before DbAccess is constructed, because DbInstance looks up the
            // factory by the configured DatabaseType name in its constructor.
            DbProviderFactories.RegisterFactory("SqlServerStandIn", SqlServerStandInFactory.Instance);
            // If the section is missing, the cast gives null and the next line throws
            // NullReferenceException.
            DataConfigSection config = (DataConfigSection)ConfigurationManager.GetSection("SolreraDataAccess");
            DbAccess access = new DbAccess(config.DatabaseType, config.Server, config.Database, config.User, config.Password);

            // Removes the file named after the configured Database so the scripts below rebuild
            // schema and data; File.Delete does nothing when the file is absent.
            File.Delete(config.Database + ".db");
            string root = FindRoot();
            foreach (string script in new[] { "schema.sql", "data.sql" })
            {
                // Splits each script at lines holding only GO, case-insensitive, and Multiline
                // makes ^ and $ match per line; for example "CREATE TABLE A (...)\nGO\nINSERT ..."
                // becomes two batches, each sent on its own.
                foreach (string batch in Regex.Split(File.ReadAllText(Path.Combine(root, "db", script)), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    // Blank pieces, such as the text after a final GO, are skipped.
                    if (batch.Trim().Length > 0)
                    {
                        Run(access, batch);
                    }
                }
            }

            // The sign-in service's part: the demo user's session.
            string token = Guid.NewGuid().ToString("N");
            // The token is 32 hex digits from the "N" format; UserData.GetByToken finds the user
            // name and language by this row.
            Run(access, "INSERT INTO [PCMBSUSERTOKEN] ([Token], [UserName], [LangId]) VALUES (@Token, 'demo', 'EN')", new DbParameter("@Token", token));

            SysCore core = SysCore.Instance;
            SolreraMessage message = new SolreraMessage();
            core.AccountingPeriodControl(Company, Period, Year, "0", "open", token, ref message);
            Report("Open period", message);

            Dictionary<string, object> header = new Dictionary<string, object>
            {
                { "DocNo", "" }, { "DocType", "GL" }, { "DocDate", Year + Period + "15" }, { "DocStatus", "9" },
                { "Description", "Cash sales of March" }, { "FiscalYear", Year }, { "FiscalPeriod", Period },
                { "CompanyID", Company }, { "BusinessUnit", "BU01" }, { "PostingDate", Year + Period + "15" },
                { "Curency", "IDR" }, { "ProcessID", "" }, { "TransTypeRef", "" }, { "InvoiceNumber", "" },
                { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
            };
            // Two lines of 1,500,000 each, debit on 110000 and credit on 410000, so the journal
            // balances.
            List<Dictionary<string, object>> detail = new List<Dictionary<string, object>>
            {
                JournalLine("110000", "D", 1500000m),
                JournalLine("410000", "C", 1500000m)
            };
            // Starts empty; SaveDocument writes the document number back through ref, and the
            // posting query below selects by it.
            string docNo = string.Empty;
            // A fresh message before each call means Report shows only that call's outcome.
            message = new SolreraMessage();
            core.SaveDocument("FIN", "GL", new[] { header }, detail, ActionSave.Create, false, false, token, ref docNo, ref message);
            Report("Save journal", message);

            Console.WriteLine("Journal " + docNo + " posted:");
            Print(access, "SELECT DocItemID, GLAccountID, AmountDebet, AmountCredit FROM PTRFILOPOSTING WHERE DocNo = @DocNo ORDER BY DocItemID", new DbParameter("@DocNo", docNo));

            message = new SolreraMessage();
            core.AccountingPeriodControl(Company, Period, Year, "1", "close", token, ref message);
            Report("Close period", message);

            Console.WriteLine("Balances of " + Period + "-" + Year + ":");
            Print(access, "SELECT GlAccount, AmountDebet, AmountCredit, AmountBalance FROM PTRFICOMPACCBALANCE WHERE CompanyID = @Company AND FiscalYear = @Year AND FiscalPeriod = @Period ORDER BY GlAccount",
                new DbParameter("@Company", Company), new DbParameter("@Year", Year), new DbParameter("@Period", Period));
            Console.WriteLine("Closing log:");
            Print(access, "SELECT CompanyID, [Year], Period, Status, [Log], RunningBy FROM PTRCLOSINGLOG WHERE CompanyID = @Company AND [Year] = @Year AND Period = @Period",
                new DbParameter("@Company", Company), new DbParameter("@Year", Year), new DbParameter("@Period", Period));
            // Returns 0 whatever the messages say; only a failing Run throws.
            return 0;
        }

        /// <summary>
        /// Puts the amount in the debit columns for "D" and in the credit columns for "C", with 0
        /// in the other columns, so "D" with 1500000 gives AmountDebet 1500000 and AmountCredit 0.
        /// The item is wrapped under its table name, PTRFINANCEITEM.
        /// </summary>
        private static Dictionary<string, object> JournalLine(string glAccount, string dk, decimal amount)
        {
            Dictionary<string, object> item = new Dictionary<string, object>
            {
                { "DocNo", "" }, { "DocItemID", "" }, { "FlagCrud", "I" }, { "FiscalYear", Year }, { "FiscalPeriod", Period },
                { "CompanyID", Company }, { "BusinessUnit", "BU01" }, { "CostCenter", "CC01" }, { "DKFlag", dk },
                { "GLAccountID", glAccount }, { "Currency", "IDR" }, { "CompanyCurrency", "IDR" },
                { "SubLedgerType", "" }, { "SubLedgerID", "" }, { "ItemStatus", "0" },
                { "AmountDebet", dk == "D" ? amount : 0m }, { "AmountCredit", dk == "C" ? amount : 0m },
                { "AmountDebetCompCurr", dk == "D" ? amount : 0m }, { "AmountCreditCompCurr", dk == "C" ? amount : 0m },
                { "CreateBy", "" }, { "CreateDate", "" }, { "ChangeBy", "" }, { "ChangeDate", "" }
            };
            return new Dictionary<string, object> { { "PTRFINANCEITEM", item } };
        }

        private static void Run(DbAccess access, string sql, params DbParameter[] parameters)
        {
            string error = string.Empty;
            DbParameter[] none = new DbParameter[0];
            // isText true runs the SQL as text, and the empty out-parameter array is only there to
            // satisfy the ref signature.
            access.ExecuteNonQuery(parameters, ref none, true, sql, ref error);
            if (error.Length > 0)
            {
                throw new InvalidOperationException(error);
            }
        }

        private static void Print(DbAccess access, string sql, params DbParameter[] parameters)
        {
            string error = string.Empty;
            DbParameter[] none = new DbParameter[0];
            // On failure ExecuteToDictionary returns an empty list, so the error text is dropped
            // and nothing is printed.
            foreach (Dictionary<string, object> row in access.ExecuteToDictionary(parameters, ref none, sql, ref error))
            {
                // Prints each row as key=value pairs, for example "  GLAccountID=110000
                // AmountDebet=1500000".
                Console.WriteLine("  " + string.Join("  ", row.Select(c => c.Key + "=" + c.Value)));
            }
        }

        private static void Report(string step, SolreraMessage message)
        {
            // An empty or null text prints "done"; otherwise the type and text are printed, such
            // as "Error ...".
            Console.WriteLine(step + ": " + (string.IsNullOrEmpty(message.text) ? "done" : message.type + " " + message.text));
        }

        private static string FindRoot()
        {
            string directory = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(directory, "db")))
            {
                // TrimEnd removes the trailing separator so GetDirectoryName yields the parent:
                // "/app/bin/" becomes "/app/bin" and then "/app".
                directory = Path.GetDirectoryName(directory.TrimEnd(Path.DirectorySeparatorChar));
            }
            return directory;
        }
    }
}

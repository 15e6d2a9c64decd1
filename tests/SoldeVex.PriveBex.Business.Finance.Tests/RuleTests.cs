/*
 * Checks the rules and failure paths under the SysCore jobs: how closings carry balances, how
 * currencies stay apart, how numbers advance, and how simulation, validation hooks, tokens and
 * number ranges stop a save. Error cases compare the PTRFINANCEHEAD counter before and after, to
 * show that a refused save uses up no document number. Setup rows go in directly with Run and stay
 * in place, except the hook row that WithValidation removes, so each test works in years,
 * documents or keys of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using Xunit;
using static SoldeVex.PriveBex.Business.Finance.Tests.FinanceDatabase;

namespace SoldeVex.PriveBex.Business.Finance.Tests
{
    // The rules and error paths the jobs rest on.
    [Collection("Finance database")]
    public class RuleTests
    {
        /// <summary>
        /// Reads the running number for PTRFINANCEHEAD, which moves on when a save draws document
        /// numbers.
        /// </summary>
        private static string CurrentDocNo()
        {
            return Scalar("SELECT CurrentID FROM PCMBSENTERPRISENUMBERDOC WHERE TableName = 'PTRFINANCEHEAD'");
        }

        private static void WithValidation(string methodName, Action action)
        {
            // The row names the assembly file (assembly name plus .dll), the namespace, the class
            // and the method of RefusingValidation under region PRE_FILO_VALID.
            Run("INSERT INTO PCMEPSYSACTMETH (RegionExec, DllName, Namespace, ClassName, MethodName, MethodDesc) VALUES ('PRE_FILO_VALID', @p0, @p1, @p2, @p3, 'refuses every document')",
                typeof(RefusingValidation).Assembly.GetName().Name + ".dll", typeof(RefusingValidation).Namespace, typeof(RefusingValidation).Name, methodName);
            try
            {
                action();
            }
            finally
            {
                // Runs in finally so that a failing assertion inside action still removes the
                // hook; otherwise later saves in the shared database would still meet the refusing
                // method.
                Run("DELETE FROM PCMEPSYSACTMETH WHERE MethodName = @p0", methodName);
            }
        }

        [Fact]
        public void Closing_period_01_carries_balance_sheet_accounts_and_resets_profit_and_loss()
        {
            // Seeds balances for 2026/12, the period before 2027/01.
            foreach ((string gl, decimal amount) in new[] { ("110000", 1000m), ("210000", 400m), ("410000", 5000m) })
            {
                Run("INSERT INTO PTRFICOMPACCBALANCE (CompanyID, FiscalYear, FiscalPeriod, GlAccount, BusinessUnit, CostCenter, SLID, SLType, Currency, CompanyCurrency, AmountBalance, AmountBalanceCompCurr) " +
                    "VALUES (@p0, '2026', '12', @p1, 'BU01', 'CC01', '', '', 'IDR', 'IDR', @p2, @p2)", Company, gl, amount);
            }
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            // Adds a 200 debit on 110000 and a 200 credit on 410000 in 2027/01; ClosingBalance
            // then runs without the period being opened through AccountingPeriodControl.
            JobTests.Save(core, Header("GL", "2027", "01", "9"), Lines("2027", "01", ("110000", 200m), ("410000", -200m)), ref message);

            core.ClosingBalance(Company, "01", "2027", Token);

            Func<string, decimal> balance = gl => Amount("SELECT AmountBalance FROM PTRFICOMPACCBALANCE WHERE FiscalYear = '2027' AND FiscalPeriod = '01' AND GlAccount = @p0", gl);
            // 110000 is the 1000 carried plus 200 = 1200 and 210000 keeps its 400, while 410000
            // drops last year's 5000 and shows only January's 200.
            Assert.Equal(1200m, balance("110000"));
            Assert.Equal(400m, balance("210000"));
            Assert.Equal(200m, balance("410000"));
        }

        [Fact]
        public void Closing_the_next_period_carries_the_closed_balances_forward()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            // Period 02 debits 2750000 on 130000 against credits of 2000000 on 210000 and 750000
            // on 110000, and period 03 debits 400000 on 110000 and credits it on 410000.
            foreach ((string period, List<Dictionary<string, object>> lines) in new[]
            {
                ("02", Lines("2031", "02", ("130000", 2750000m), ("210000", -2000000m), ("110000", -750000m))),
                ("03", Lines("2031", "03", ("110000", 400000m), ("410000", -400000m)))
            })
            {
                // Each period is opened, saved and closed in turn, so closing 03 starts from the
                // balances that closing 02 wrote.
                core.AccountingPeriodControl(Company, period, "2031", "0", "open", Token, ref message);
                JobTests.Save(core, Header("GL", "2031", period, "9"), lines, ref message);
                core.AccountingPeriodControl(Company, period, "2031", "1", "close", Token, ref message);
            }

            Func<string, decimal> balance = gl => Amount("SELECT AmountBalance FROM PTRFICOMPACCBALANCE WHERE FiscalYear = '2031' AND FiscalPeriod = '03' AND GlAccount = @p0", gl);
            Assert.Equal("S", Scalar("SELECT Status FROM PTRCLOSINGLOG WHERE CompanyID = @p0 AND [Year] = '2031' AND Period = '03'", Company));
            // 110000 ends at -750000 + 400000 = -350000 and reads negative, while the credits on
            // 210000 and 410000 read as positive.
            Assert.Equal(-350000m, balance("110000"));
            Assert.Equal(2750000m, balance("130000"));
            Assert.Equal(2000000m, balance("210000"));
            Assert.Equal(400000m, balance("410000"));
            Assert.Equal("C", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2031' AND FiscalPeriod = '03'", Company));
        }

        [Fact]
        public void Closing_a_foreign_currency_period_keeps_transaction_and_company_amounts_apart()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            List<Dictionary<string, object>> lines = Lines("2032", "04", ("110000", 100m), ("410000", -100m));
            // Edits the inner PTRFINANCEITEM dictionaries in place; the decimal casts hold because
            // Lines stores the Math.Max results, which are decimal.
            foreach (Dictionary<string, object> line in lines.Select(l => (Dictionary<string, object>)l["PTRFINANCEITEM"]))
            {
                line["Currency"] = "USD";
                // Multiplying by 15000 turns the 100 debit on 110000 and the 100 credit on 410000
                // into 1500000 each in company currency, while the head keeps Curency IDR.
                line["AmountDebetCompCurr"] = (decimal)line["AmountDebet"] * 15000m;
                line["AmountCreditCompCurr"] = (decimal)line["AmountCredit"] * 15000m;
            }
            core.AccountingPeriodControl(Company, "04", "2032", "0", "open", Token, ref message);
            JobTests.Save(core, Header("GL", "2032", "04", "9"), lines, ref message);

            core.AccountingPeriodControl(Company, "04", "2032", "1", "close", Token, ref message);

            Func<string, string, decimal> balance = (gl, column) => Amount("SELECT " + column + " FROM PTRFICOMPACCBALANCE WHERE FiscalYear = '2032' AND FiscalPeriod = '04' AND GlAccount = @p0", gl);
            // Transaction-currency columns keep 100 while company-currency columns hold 1500000,
            // and the 390000 and 320000 rows present after closing carry the company amount.
            Assert.Equal(100m, balance("110000", "AmountDebet"));
            Assert.Equal(100m, balance("110000", "AmountBalance"));
            Assert.Equal(1500000m, balance("110000", "AmountBalanceCompCurr"));
            Assert.Equal(100m, balance("410000", "AmountBalance"));
            Assert.Equal(1500000m, balance("410000", "AmountBalanceCompCurr"));
            Assert.Equal(1500000m, balance("390000", "AmountDebetCompCurr"));
            Assert.Equal(1500000m, balance("320000", "AmountCreditCompCurr"));
        }

        [Fact]
        public void Documents_items_vouchers_and_invoices_are_numbered_in_sequence()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            string first = JobTests.Save(core, Header("GL", "2026", "10", "9"), Lines("2026", "10", ("510000", 10m), ("110000", -10m)), ref message);
            // The second save has three entries, so its items are expected to be numbered 1, 2 and
            // 3.
            string second = JobTests.Save(core, Header("GL", "2026", "10", "9"), Lines("2026", "10", ("510000", 5m), ("520000", 5m), ("110000", -10m)), ref message);

            Assert.Equal(long.Parse(first) + 1, long.Parse(second));
            Assert.Equal("1,2,3", Scalar("SELECT GROUP_CONCAT(DocItemID) FROM (SELECT DocItemID FROM PTRFINANCEITEM WHERE DocNo = @p0 ORDER BY DocItemID) AS t", second));
            string firstVoucher = Scalar("SELECT ExternalID FROM PTRFINANCEHEAD WHERE DocNo = @p0", first);
            // Substring(6) skips the six-character prefix, like GJ2604 in JobTests, and compares
            // the running parts.
            Assert.Equal(long.Parse(firstVoucher.Substring(6)) + 1, long.Parse(Scalar("SELECT ExternalID FROM PTRFINANCEHEAD WHERE DocNo = @p0", second).Substring(6)));
            Dictionary<string, object>[] headers = { Header("GL", "2026", "10", "1"), Header("GL", "2026", "10", "1") };
            string third = string.Empty;
            // Two headers go in one call: each gets its own number written into its DocNo, and the
            // ref argument ends with the last one, so if second is N, headers[0] gets N + 1 and
            // third gets N + 2.
            core.SaveDocument("FIN", "GL", headers, Lines("2026", "10", ("510000", 15m), ("110000", -15m)), SoldeVex.PriveBex.Data.Element.ActionSave.Create, false, false, Token, ref third, ref message);
            Assert.Equal((long.Parse(second) + 1).ToString(), headers[0]["DocNo"]);
            Assert.Equal((long.Parse(second) + 2).ToString(), third);
            string firstInvoice = core.GenerateInvoiceNo("2026", "AR", Token);
            // Substring(8) skips "AR/2026/" and compares the running parts of two consecutive
            // invoice numbers.
            Assert.Equal(int.Parse(firstInvoice.Substring(8)) + 1, int.Parse(core.GenerateInvoiceNo("2026", "AR", Token).Substring(8)));
        }

        [Fact]
        public void A_simulated_save_leaves_nothing_behind()
        {
            string before = CurrentDocNo();
            SolreraMessage message = new SolreraMessage();
            // With simulate true the save still hands back a document number, but the counter
            // check shows the number was not kept.
            string docNo = JobTests.Save(new SysCore(), Header("GL", "2026", "11", "9"), Lines("2026", "11", ("510000", 60m), ("110000", -60m)), ref message, true);

            Assert.NotEqual(string.Empty, docNo);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRFILOPOSTING WHERE DocNo = @p0", docNo));
            Assert.Equal(before, CurrentDocNo());
        }

        [Fact]
        public void A_validation_method_that_answers_an_error_or_fails_stops_the_save()
        {
            // Validate answers through param["response"] and its text arrives unchanged, while
            // Fail throws and its message arrives behind "Process failed: ".
            foreach ((string method, string text) in new[] { ("Validate", "Period is locked"), ("Fail", "Process failed: Period is locked") })
            {
                WithValidation(method, () =>
                {
                    string before = CurrentDocNo();
                    SolreraMessage message = new SolreraMessage();
                    JobTests.Save(new SysCore(), Header("GL", "2026", "11", "9"), Lines("2026", "11", ("510000", 70m), ("110000", -70m)), ref message);

                    Assert.Equal(MessageType.Error, message.type);
                    Assert.Equal(text, message.text);
                    // An unchanged counter shows that the refused save kept no document number.
                    Assert.Equal(before, CurrentDocNo());
                });
            }
        }

        [Fact]
        public void An_auto_journal_returns_its_number_and_a_refused_one_fails_with_the_period_closed_again()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            core.AccountingPeriodControl(Company, "06", "2034", "0", "open", Token, ref message);
            // With no hook in place, the profit journal saves and its number is returned.
            string journal = core.GenerateJurnalProfit("2034", "06", Company, "CC01", "BU01", "IDR", "IDR", 10m, 10m, Token);
            Assert.Equal("Auto Jurnal Profit", Scalar("SELECT Description FROM PTRFINANCEHEAD WHERE DocNo = @p0", journal));

            WithValidation("Validate", () =>
            {
                foreach (Func<string> generate in new Func<string>[]
                {
                    () => core.GenerateJurnalProfit("2034", "06", Company, "CC01", "BU01", "IDR", "IDR", 10m, 10m, Token),
                    () => core.GenerateJurnalLabaDitahan("2034", "06", Company, "CC01", "BU01", "IDR", "IDR", 10m, 10m, Token)
                })
                {
                    // Reopens 2034/06 before each call, so the C read afterwards is set by the
                    // refused call itself and is not left over from the call before.
                    Run("UPDATE PTRACCCONTROL SET Status = 'O' WHERE CompanyID = @p0 AND FiscalYear = '2034' AND FiscalPeriod = '06'", Company);
                    // Unlike SaveDocument, the generators throw, and the exception carries the
                    // hook's text without the "Process failed: " prefix.
                    Assert.Equal("Period is locked", Assert.ThrowsAny<Exception>(() => generate()).Message);
                    Assert.Equal("C", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2034' AND FiscalPeriod = '06'", Company));
                }
            });
        }

        [Fact]
        public void An_unbalanced_payroll_result_gives_an_error_and_saves_no_journal()
        {
            // A debit of 100 on 520000 against a credit of 90 on 110000 leaves the totals 10
            // apart, so the payroll journal must be refused.
            Run("INSERT INTO PHRPYRESULT (CompanyID, PayrollGroup, RunPeriod, EmployeeID, GLAccount, EmployeeArea, CostCenter, DKFlag, Amount, Currency) VALUES (@p0, 'PG01', '202605', 'E001', '520000', 'JKT', 'CC01', 'D', 100, 'IDR')", Company);
            Run("INSERT INTO PHRPYRESULT (CompanyID, PayrollGroup, RunPeriod, EmployeeID, GLAccount, EmployeeArea, CostCenter, DKFlag, Amount, Currency) VALUES (@p0, 'PG01', '202605', 'E001', '110000', 'JKT', 'CC01', 'C', 90, 'IDR')", Company);
            SolreraMessage message = new SolreraMessage();

            new SysCore().UpdateHRTOFIN(Company, "PG01", "", "", "", "202605", "PY01", "tester", Token, "20260531", ref message);

            Assert.Equal("Process failed: Debet Amount & Credit Amount is not balance", message.text);
            // No PY head exists for 2026/05, which also keeps the PG01 lookup in JobTests to one
            // row.
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRFINANCEHEAD WHERE TransTypeRef = 'PY' AND FiscalYear = '2026' AND FiscalPeriod = '05'"));
        }

        [Fact]
        public void Reference_documents_without_allocation_or_request_rows_give_empty_values()
        {
            // Maps transaction type INV to PTRINVHEAD, then maps PROD header fields to
            // PTRALLOCATION and GINT item fields to CMDSRV0004, both from sales orders.
            Run("INSERT INTO PCMBSTRANSHEADER (TransType, TableName) VALUES ('INV', 'PTRINVHEAD')");
            foreach ((string docType, string table, string tableRef, string field, string fieldRef) in new[]
            {
                ("PROD", "PTRINVHEAD", "PTRALLOCATION", "MaterialID", "MaterialID"), ("PROD", "PTRINVHEAD", "PTRALLOCATION", "Quantity", "StockAllocation"),
                ("GINT", "PTRINVITEM", "CMDSRV0004", "MaterialID", "MaterialID"), ("GINT", "PTRINVITEM", "CMDSRV0004", "Quantity", "Quantity")
            })
            {
                Run("INSERT INTO PCMBSDOCREFITEM (TransType, DocType, TransTypeRef, DocTypeRef, TableItem, TableItemRef, ItemField, ItemFieldRef) VALUES ('INV', @p0, 'SLS', 'SORD', @p1, @p2, @p3, @p4)", docType, table, tableRef, field, fieldRef);
            }
            // Adds one CMDSRV0004 row for SO26000002 with Quantity 5, and no PTRALLOCATION row for
            // it.
            Run("INSERT INTO CMDSRV0004 (DocNo, DocItemID, MaterialID, Warehouse, Quantity, QtyPurchase, QtyReceive) VALUES ('SO26000002', 1, 'MAT01', '0001', 5, 0, 0)");
            SysCore core = new SysCore();

            RefDoc production = core.GetReferenceDocNew("INV", "PROD", "SLS", "SORD", "SO26000002", "PTRINVHEAD");
            RefDoc issue = core.GetReferenceDocNew("INV", "GINT", "SLS", "SORD", "SO26000002", "PTRINVITEM");

            // With no PTRALLOCATION row, the PROD header fields come back null.
            Assert.Null(production.Header["MaterialID"]);
            Assert.Null(production.Header["Quantity"]);
            Assert.Equal("MAT01", issue.Items.Single()["MaterialID"]);
            // The GINT item takes MaterialID from the row, yet its Quantity is the string "0"
            // although the row stores 5.
            Assert.Equal("0", issue.Items.Single()["Quantity"]);
        }

        [Fact]
        public void An_unknown_token_gives_an_error_and_saves_nothing()
        {
            string before = CurrentDocNo();
            string docNo = string.Empty;
            SolreraMessage message = new SolreraMessage();
            // The unknown token is refused with a message, not an exception, and the counter shows
            // no number was drawn.
            new SysCore().SaveDocument("FIN", "GL", new[] { Header("GL", "2026", "11", "9") }, Lines("2026", "11", ("510000", 20m), ("110000", -20m)),
                SoldeVex.PriveBex.Data.Element.ActionSave.Create, false, false, "unknown-token", ref docNo, ref message);

            Assert.Equal(MessageType.Error, message.type);
            Assert.StartsWith("Process failed: ", message.text);
            Assert.Equal(before, CurrentDocNo());

            SysCore core = new SysCore();
            foreach (Action generate in new Action[]
            {
                () => core.GenerateAP("FIN", "AP", "RCSP0009", "", Company, "BU01", "SUPP01", "20260710", "Goods receipt", "IDR", 0m, 800m, 0m, 0m, "1", "unknown-token"),
                () => core.GenerateAR("FIN", "AR", "GICU0009", "", Company, "BU01", "CUST01", "20260711", "Goods issue", "IDR", 0m, 1200m, 0m, 0m, "1", "unknown-token"),
                () => core.GenerateGL("FIN", "GL", "GICU0009", "", Company, "BU01", "CUST01", "20260711", "Cost of goods issue", "IDR", 0m, 0m, 0m, 450m, "1", "unknown-token")
            })
            {
                // The Generate calls signal the same refusal by throwing.
                Assert.ThrowsAny<Exception>(generate);
            }
            // None of the three calls drew a number either.
            Assert.Equal(before, CurrentDocNo());
        }

        [Fact]
        public void Opening_a_period_twice_gives_message_000005()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            core.AccountingPeriodControl(Company, "12", "2029", "0", "open", Token, ref message);
            Assert.Null(message.text);

            // The same message object is reused, and the second open of 2029/12 must turn it into
            // an error.
            core.AccountingPeriodControl(Company, "12", "2029", "0", "open", Token, ref message);

            Assert.Equal(MessageType.Error, message.type);
            Assert.StartsWith("Process failed: ", message.text);
        }

        [Fact]
        public void Faktur_numbers_past_the_range_answer_N_and_stop_the_save()
        {
            // Allows numbers 1 to 2 for AR in 2030, starting after LastNo 0.
            Run("INSERT INTO PCMFILOFAKTURNO (FiscalYear, DocType, StartNo, EndNo, LastNo) VALUES ('2030', 'AR', 1, 2, 0)");
            SysCore core = new SysCore();

            // A faktur number is the year, a dot and the running number padded to 8 digits; once
            // the range is used up the call answers N.
            Assert.Equal("2030.00000001", core.GenerateFakturNo("2030", "AR", Token));
            Assert.Equal("2030.00000002", core.GenerateFakturNo("2030", "AR", Token));
            Assert.Equal("N", core.GenerateFakturNo("2030", "AR", Token));

            Dictionary<string, object> header = Header("AR", "2030", "01", "1");
            header["FakturFlag"] = "1";
            SolreraMessage message = new SolreraMessage();
            // The range is already spent, so saving an AR with FakturFlag 1 fails and leaves no
            // 2030 head.
            string docNo = JobTests.Save(core, header, Lines("2030", "01", ("120000", 40m), ("410000", -40m)), ref message);
            Assert.Equal("Process failed: Could not save document, because the faktur number has reached the maximum number!", message.text);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRFINANCEHEAD WHERE FiscalYear = '2030'"));

            // the next failure of the same instance reports its own cause
            core.SaveDocument("FIN", "GL", new[] { Header("GL", "2030", "01", "9") }, Lines("2030", "01", ("120000", 40m), ("410000", -40m)),
                SoldeVex.PriveBex.Data.Element.ActionSave.Create, false, false, "unknown-token", ref docNo, ref message);
            Assert.DoesNotContain("faktur", message.text);
        }
    }

    // A PRE_FILO_VALID method as the hosts load it from PCMEPSYSACTMETH.
    public class RefusingValidation
    {
        /// <summary>
        /// Stores an error message under response in the dictionary passed in, and the save reports
        /// its text as it stands.
        /// </summary>
        public void Validate(Dictionary<string, object> param)
        {
            param["response"] = new SolreraMessage { type = MessageType.Error, text = "Period is locked" };
        }

        /// <summary>
        /// Throws instead of answering; saves report "Process failed: " plus this message, and the
        /// generators throw an exception carrying this message.
        /// </summary>
        public void Fail(Dictionary<string, object> param)
        {
            throw new InvalidOperationException("Period is locked");
        }
    }
}

/*
 * Drives each public job of SysCore the way a service host calls it, then reads back the rows it
 * leaves using the FinanceDatabase helpers. Save wraps SaveDocument for a single header with
 * ActionSave.Create, and RuleTests reuses it. All tests share one database. Because Scalar needs
 * exactly one matching row, lookups that do not go by DocNo use a period, year or reference number
 * that no other test writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Element;
using Xunit;
using static SoldeVex.PriveBex.Business.Finance.Tests.FinanceDatabase;

namespace SoldeVex.PriveBex.Business.Finance.Tests
{
    // One test a job of SysCore, called as a service host calls it.
    [Collection("Finance database")]
    public class JobTests
    {
        /// <summary>
        /// Returns the number SaveDocument writes through its ref argument; errors arrive in
        /// message, which stays with the caller, and simulate passes straight through.
        /// </summary>
        public static string Save(SysCore core, Dictionary<string, object> header, List<Dictionary<string, object>> lines, ref SolreraMessage message, bool simulate = false)
        {
            string docNo = string.Empty;
            core.SaveDocument("FIN", header["DocType"].ToString(), new[] { header }, lines, ActionSave.Create, false, simulate, Token, ref docNo, ref message);
            return docNo;
        }

        [Fact]
        public void SaveDocument_saves_and_posts_an_approved_journal()
        {
            SolreraMessage message = new SolreraMessage();
            // Status 9 saves the journal approved, so posting happens within the same call: a 700
            // debit on 110000 and a 700 credit on 410000 reach PTRFILOPOSTING.
            string docNo = Save(new SysCore(), Header("GL", "2026", "04", "9"), Lines("2026", "04", ("110000", 700m), ("410000", -700m)), ref message);

            Assert.Null(message.text);
            Assert.Equal("9", Scalar("SELECT DocStatus FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
            // The voucher number for this April 2026 journal starts with GJ2604; RuleTests reads
            // its running part from position 6 on.
            Assert.StartsWith("GJ2604", Scalar("SELECT ExternalID FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
            Assert.Equal("2", Scalar("SELECT COUNT(*) FROM PTRFINANCEITEM WHERE DocNo = @p0", docNo));
            Assert.Equal(700m, Amount("SELECT AmountDebet FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '110000'", docNo));
            Assert.Equal(700m, Amount("SELECT AmountCredit FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '410000'", docNo));
            Assert.Equal("FIN", Scalar("SELECT TrasanctionType FROM PCMBSPROCRUNDETAIL WHERE DocumentID = @p0", docNo));
        }

        [Fact]
        public void PostJournalDoc_posts_a_draft_to_the_ledger()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            // Status 1 leaves a draft, so the count check shows no posting rows until
            // PostJournalDoc runs.
            string docNo = Save(core, Header("GL", "2026", "04", "1"), Lines("2026", "04", ("510000", 250m), ("110000", -250m)), ref message);
            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRFILOPOSTING WHERE DocNo = @p0", docNo));

            core.PostJournalDoc(docNo, Token);

            Assert.Equal(250m, Amount("SELECT AmountDebet FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '510000'", docNo));
            // CreateBy comes from the user behind Token, the tester row the fixture inserted;
            // DocItemID 2 is the 110000 credit, the second entry given to Lines.
            Assert.Equal("tester", Scalar("SELECT CreateBy FROM PTRFILOPOSTING WHERE DocNo = @p0 AND DocItemID = 2", docNo));
        }

        [Fact]
        public void AccountingPeriodControl_opens_and_moves_a_period()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            // The message object is shared across the calls and is checked only after the check
            // step.
            core.AccountingPeriodControl(Company, "08", "2026", "0", "open", Token, ref message);
            Assert.Equal("O", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '08'", Company));

            core.AccountingPeriodControl(Company, "08", "2026", "1", "check", Token, ref message);

            Assert.Null(message.text);
            Assert.Equal("C1", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '08'", Company));

            // Deleting 09 must touch only the 09 row, which is why 08 is read again afterwards.
            core.AccountingPeriodControl(Company, "09", "2026", "0", "open", Token, ref message);
            core.AccountingPeriodControl(Company, "09", "2026", "2", "delete", Token, ref message);

            Assert.Equal("0", Scalar("SELECT COUNT(*) FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '09'", Company));
            Assert.Equal("C1", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '08'", Company));
        }

        [Fact]
        public void Closing_computes_balances_per_account_subtype_and_logs()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            core.AccountingPeriodControl(Company, "05", "2026", "0", "open", Token, ref message);
            // The entries balance, with debits of 1000 + 300 against credits of 1000 + 300, in
            // period 05, which was opened just before.
            Save(core, Header("GL", "2026", "05", "9"), Lines("2026", "05", ("110000", 1000m), ("510000", 300m), ("410000", -1000m), ("210000", -300m)), ref message);

            core.AccountingPeriodControl(Company, "05", "2026", "1", "close", Token, ref message);

            // Credited accounts read as positive too: 410000 and 210000 were credited 1000 and 300
            // and are expected at 1000 and 300.
            Func<string, decimal> balance = gl => Amount("SELECT AmountBalance FROM PTRFICOMPACCBALANCE WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '05' AND GlAccount = @p1", Company, gl);
            Assert.Equal(1000m, balance("110000"));
            Assert.Equal(300m, balance("210000"));
            Assert.Equal(1000m, balance("410000"));
            Assert.Equal(300m, balance("510000"));
            Assert.Equal(700m, balance("390000"));
            Assert.Equal("S", Scalar("SELECT Status FROM PTRCLOSINGLOG WHERE CompanyID = @p0 AND [Year] = '2026' AND Period = '05'", Company));
            Assert.Equal("C", Scalar("SELECT Status FROM PTRACCCONTROL WHERE CompanyID = @p0 AND FiscalYear = '2026' AND FiscalPeriod = '05'", Company));
        }

        [Fact]
        public void ProfitBalance_books_the_profit_and_its_auto_journal()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            // Debits of 900 + 400 match the 1300 credit, and period 06 is not opened first, unlike
            // in the closing test.
            Save(core, Header("GL", "2026", "06", "9"), Lines("2026", "06", ("110000", 900m), ("520000", 400m), ("410000", -1300m)), ref message);

            core.ProfitBalance(Company, "06", "2026", Token);

            Assert.Equal(900m, Amount("SELECT AmountBalance FROM PTRFICOMPACCBALANCE WHERE FiscalYear = '2026' AND FiscalPeriod = '06' AND GlAccount = '320000'"));
            // No other test writes a profit journal for 2026/06, so Scalar finds exactly one head
            // with this description.
            string journal = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE Description = 'Auto Jurnal Profit' AND FiscalYear = '2026' AND FiscalPeriod = '06'");
            Assert.Equal(900m, Amount("SELECT AmountDebet FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '390000'", journal));
            Assert.Equal(900m, Amount("SELECT AmountCredit FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '320000'", journal));
            // ProfitBalance takes no currency argument, yet the journal head must carry IDR.
            Assert.Equal("IDR", Scalar("SELECT Curency FROM PTRFINANCEHEAD WHERE DocNo = @p0", journal));
        }

        [Fact]
        public void GenerateJurnalLabaDitahan_moves_last_year_earnings_to_retained_earnings()
        {
            // Year 2028 appears in no other test, which keeps the lookup by description and year
            // below to one row.
            new SysCore().GenerateJurnalLabaDitahan("2028", "01", Company, "CC01", "BU01", "IDR", "IDR", 5000m, 5000m, Token);

            string journal = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE Description = 'Auto Jurnal Laba Ditahan Awal Tahun' AND FiscalYear = '2028'");
            Assert.Equal(5000m, Amount("SELECT AmountCredit FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '310000'", journal));
            Assert.Equal(5000m, Amount("SELECT AmountDebet FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '320000'", journal));
            Assert.Equal("IDR", Scalar("SELECT Curency FROM PTRFINANCEHEAD WHERE DocNo = @p0", journal));
        }

        [Fact]
        public void Goods_movements_become_AP_AR_and_GL_documents()
        {
            SysCore core = new SysCore();
            // The three calls differ in which amount slot holds the value, and no fiscal period is
            // passed; the AR dated 20260711 must still land in period 07.
            core.GenerateAP("FIN", "AP", "RCSP0001", "", Company, "BU01", "SUPP01", "20260710", "Goods receipt", "IDR", 0m, 800m, 0m, 0m, "1", Token);
            core.GenerateAR("FIN", "AR", "GICU0001", "", Company, "BU01", "CUST01", "20260711", "Goods issue", "IDR", 0m, 1200m, 0m, 0m, "1", Token);
            core.GenerateGL("FIN", "GL", "GICU0001", "", Company, "BU01", "CUST01", "20260711", "Cost of goods issue", "IDR", 0m, 0m, 0m, 450m, "1", Token);

            string ap = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE DocType = 'AP' AND DocIDRef = 'RCSP0001'");
            string ar = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE DocType = 'AR' AND DocIDRef = 'GICU0001'");
            // AR and GL share the reference GICU0001, so DocType tells their heads apart.
            string gl = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE DocType = 'GL' AND DocIDRef = 'GICU0001'");
            Assert.Equal("07", Scalar("SELECT FiscalPeriod FROM PTRFINANCEHEAD WHERE DocNo = @p0", ar));
            Assert.Equal(800m, Amount("SELECT AmountCredit FROM PTRFINANCEITEM WHERE DocNo = @p0 AND GLAccountID = '210000'", ap));
            // The AR books 1200 on both sides, debit on 120000 and credit on 410000, while the GL
            // turns the 450 passed in the fourth amount slot into a debit on 510000.
            Assert.Equal(1200m, Amount("SELECT AmountDebet FROM PTRFINANCEITEM WHERE DocNo = @p0 AND GLAccountID = '120000'", ar));
            Assert.Equal(1200m, Amount("SELECT AmountCredit FROM PTRFINANCEITEM WHERE DocNo = @p0 AND GLAccountID = '410000'", ar));
            Assert.Equal(450m, Amount("SELECT AmountDebet FROM PTRFINANCEITEM WHERE DocNo = @p0 AND GLAccountID = '510000'", gl));
        }

        [Fact]
        public void An_approved_AR_gets_invoice_and_faktur_numbers()
        {
            Dictionary<string, object> header = Header("AR", "2026", "07", "9");
            // FakturFlag 1 asks for a faktur number on top of the invoice number the approved AR
            // gets.
            header["FakturFlag"] = "1";
            SolreraMessage message = new SolreraMessage();
            string docNo = Save(new SysCore(), header, Lines("2026", "07", ("120000", 550m), ("410000", -550m)), ref message);

            Assert.StartsWith("AR/2026/", Scalar("SELECT InvoiceNumber FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
            Assert.StartsWith("2026.", Scalar("SELECT FakturNumber FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
        }

        [Fact]
        public void Reference_documents_give_a_new_document()
        {
            SysCore core = new SysCore();
            RefDoc fromSalesOrder = core.GetReferenceDoc("FIN", "AR", "SLS", "SORD", "SO26000001");
            // The sales order SO26000001 must already be in the database, and these item amounts
            // are decimals, so a direct cast works.
            Assert.Equal("CUST01", fromSalesOrder.Header["CustomerID"]);
            Assert.Equal(1500000m, fromSalesOrder.Header["TotSalesRef"]);
            // The figures tie items to header: the 120000 debits of 1100000 + 550000 = 1650000,
            // less the 220000 credits of 100000 + 50000 = 150000, give TotSalesRef 1500000.
            Assert.Equal(new[] { 100000m, 50000m }, fromSalesOrder.Items.Where(i => i["GLAccountID"].ToString() == "220000").Select(i => (decimal)i["AmountCredit"]));
            Assert.Equal(new[] { 1100000m, 550000m }, fromSalesOrder.Items.Where(i => i["GLAccountID"].ToString() == "120000").Select(i => (decimal)i["AmountDebet"]));
            RefDoc arFromSalesOrder = core.GetReferenceDocNew("FIN", "AR", "SLS", "SORD", "SO26000001", "PTRFINANCEITEM");
            Assert.Equal("CUST01", arFromSalesOrder.Header["CustomerID"]);
            // GetReferenceDocNew values are read through Convert.ToDecimal, so the check holds
            // whatever numeric or text type they arrive as.
            Assert.Equal(new[] { 1100000m, 550000m }, arFromSalesOrder.Items.Where(i => i["GLAccountID"].ToString() == "120000").Select(i => Convert.ToDecimal(i["AmountDebet"])));

            core.GenerateAR("FIN", "AR", "GICU0002", "", Company, "BU01", "CUST02", "20260712", "Goods issue", "IDR", 0m, 300m, 0m, 0m, "1", Token);
            string ar = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE DocIDRef = 'GICU0002'");
            // Referencing the AR from a PAY document turns its 300 receivable debit into a 300
            // credit on 120000 that points back at the AR through RefDocID.
            RefDoc payment = core.GetReferenceDocNew("FIN", "PAY", "FIN", "AR", ar, "PTRFINANCEITEM");

            Dictionary<string, object> receivable = payment.Items.Single(i => i["GLAccountID"].ToString() == "120000");
            Assert.Equal(ar, receivable["RefDocID"]);
            Assert.Equal(300m, Convert.ToDecimal(receivable["AmountCredit"]));
            Assert.Equal(0m, Convert.ToDecimal(receivable["AmountDebet"]));
        }

        [Fact]
        public void UpdateHRTOFIN_books_the_payroll_journal()
        {
            SolreraMessage message = new SolreraMessage();
            // Payroll group PG01, run period 202603 and posting date 20260331 lead to a
            // description with month 03 and year 2026; the 9000000 amounts come from payroll rows
            // already in the database.
            new SysCore().UpdateHRTOFIN(Company, "PG01", "", "", "", "202603", "PY01", "tester", Token, "20260331", ref message);

            Assert.Null(message.text);
            // The unbalanced payroll test in RuleTests saves no PY head, so this lookup stays
            // single.
            string docNo = Scalar("SELECT DocNo FROM PTRFINANCEHEAD WHERE TransTypeRef = 'PY' AND DocTypeRef = 'PG01'");
            Assert.Equal("Payroll Monthly staff 03-2026", Scalar("SELECT Description FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
            Assert.Equal(9000000m, Amount("SELECT AmountDebet FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '520000'", docNo));
            Assert.Equal(9000000m, Amount("SELECT AmountCredit FROM PTRFILOPOSTING WHERE DocNo = @p0 AND GLAccountID = '110000'", docNo));
        }

        [Fact]
        public void RunAutoPost_posts_each_parked_document_of_today_and_logs_it()
        {
            SysCore core = new SysCore();
            // Both documents are parked with status 2 and a posting date of today in the DB8 form,
            // the day RunAutoPost runs on.
            string today = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            SolreraMessage message = new SolreraMessage();
            string first = Save(core, Header("GL", "2026", "09", "2", today), Lines("2026", "09", ("510000", 80m), ("110000", -80m)), ref message);
            string second = Save(core, Header("GL", "2026", "09", "2", today), Lines("2026", "09", ("520000", 90m), ("110000", -90m)), ref message);

            SolreraMessage result = new SolreraMessage();
            core.RunAutoPost(Company, Token, ref result);

            foreach (string docNo in new[] { first, second })
            {
                Assert.Equal("9", Scalar("SELECT DocStatus FROM PTRFINANCEHEAD WHERE DocNo = @p0", docNo));
                Assert.Equal("2", Scalar("SELECT COUNT(*) FROM PTRFILOPOSTING WHERE DocNo = @p0", docNo));
                Assert.Equal("S", Scalar("SELECT Status FROM PCMFILOPOSTLOGDTL WHERE DocNo = @p0", docNo));
            }
            // Both documents share one process row, whose count must be 2; this holds only while
            // no other test parks a document dated today.
            Assert.Equal("2", Scalar("SELECT DocProcessQty FROM PCMFILOPOSTLOG WHERE ProcessID = (SELECT ProcessID FROM PCMFILOPOSTLOGDTL WHERE DocNo = @p0)", first));
        }

        [Fact]
        public void Mass_posting_log_keeps_header_and_details()
        {
            SysCore core = new SysCore();
            SolreraMessage message = new SolreraMessage();
            int id = 0;
            // SaveHeaderLogPosting writes the new header ID into id, and the detail and update
            // calls must use that same ID.
            core.SaveHeaderLogPosting("PTRFINANCEHEAD", "R", Token, ref id, ref message);
            core.SaveDetailLogPosting("2500000001", "GL", "S", "Posted", ref id, ref message);
            core.UpdateHeader(id, "F", ref message);

            Assert.Equal(MessageType.NoMessage, message.type);
            Assert.Equal("F", Scalar("SELECT Status FROM CFILOMASSPOSTLOGHEADER WHERE ID = @p0", id));
            // UserName is filled from the token, which gives tester.
            Assert.Equal("tester", Scalar("SELECT UserName FROM CFILOMASSPOSTLOGHEADER WHERE ID = @p0", id));
            Assert.Equal("Posted", Scalar("SELECT Notes FROM CFILOMASSPOSTLOGDETAIL WHERE ID = @p0 AND DocNo = '2500000001'", id));
        }
    }
}

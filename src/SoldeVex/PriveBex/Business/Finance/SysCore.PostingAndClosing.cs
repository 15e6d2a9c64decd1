/*
 * Posts journal documents into the posting ledger and closes an accounting period into account
 * balances. PostJournalDoc rebuilds a document's posting rows from its item rows and its header
 * row. ClosingBalance is reached through AccountingPeriodControl with status "close". It reads the
 * period's postings and the previous period's balances inside one transaction and computes an
 * ending balance per account line. It then passes the results to InsertBalance through the
 * AccBalance and AccBalanceCurrent members before it marks the period and writes the closing log.
 */
using System;
using System.Text;
using System.Data;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System.Data.SqlClient;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Replaces every posting row of one document with rows rebuilt from its items. Identity,
        /// account, amount and status fields come from each item; DocType, DocDate, DocStatus and
        /// PostingDate come from the single header row. The create and change fields are stamped
        /// with the token's user and the current time.
        /// </summary>
        public void PostJournalDoc(string docNo, string Token)
        {
            // The token is resolved once, and the same user name is stamped on every rebuilt row.
            UserData usrData = UserData.GetByToken(Token);
            List<WhereClause> whClause = new List<WhereClause>();
            whClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
            IEnumerable<Dictionary<string, object>> details = db.GetData("PTRFINANCEITEM", whClause);
            whClause.Clear();
            whClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });

            // A header row must exist whenever item rows exist, because aHeader is indexed for
            // every item; only the first matching header is used.
            Dictionary<String, object> aHeader = db.GetData("PTRFINANCEHEAD", whClause).FirstOrDefault();
            whClause.Clear();
            whClause.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
            // These are the rows already posted for this document; they are deleted below before
            // the new rows go in, so that posting twice does not duplicate them.
            IEnumerable<Dictionary<string, object>> postData = db.GetData("PTRFILOPOSTING", whClause);

            List<Dictionary<string, object>> dataList = new List<Dictionary<string, object>>();
            // Each item yields one posting row, so a document with three items ends with exactly
            // three posting rows. SubLedgerID and SubLedgerType are renamed to SLID and SLType
            // here.
            foreach (Dictionary<string, object> item in details)
            {
                Dictionary<string, object> data = new Dictionary<string, object>();
                data.Add("DocNo", item["DocNo"].ToString());
                data.Add("DocItemID", item["DocItemID"].ToString());
                data.Add("DocType", aHeader["DocType"].ToString());
                data.Add("DocDate", aHeader["DocDate"].ToString());
                data.Add("DocStatus", aHeader["DocStatus"].ToString());
                data.Add("FiscalYear", item["FiscalYear"].ToString());
                data.Add("FiscalPeriod", item["FiscalPeriod"].ToString());
                data.Add("CompanyID", item["CompanyID"].ToString());
                data.Add("PostingDate", aHeader["PostingDate"].ToString());
                data.Add("GLAccountID", item["GLAccountID"].ToString());
                data.Add("BusinessUnit", item["BusinessUnit"].ToString());
                data.Add("Currency", item["Currency"].ToString());
                data.Add("SLID", item["SubLedgerID"].ToString());
                data.Add("SLType", item["SubLedgerType"].ToString());
                data.Add("CostCenter", item["CostCenter"].ToString());
                data.Add("AmountDebet", item["AmountDebet"].ToString());
                data.Add("AmountCredit", item["AmountCredit"].ToString());
                data.Add("AmountDebetCompCurr", item["AmountDebetCompCurr"].ToString());
                data.Add("AmountCreditCompCurr", item["AmountCreditCompCurr"].ToString());
                data.Add("CompanyCurrency", item["CompanyCurrency"].ToString());
                data.Add("ItemStatus", item["ItemStatus"].ToString());
                data.Add("CreateBy", usrData.UserName);
                // Create and change dates are taken from two separate DateTime.Now reads, so they
                // can differ slightly within a row.
                data.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                data.Add("ChangeBy", usrData.UserName);
                data.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));

                dataList.Add(data);

            }
            SolreraDataTable dtDetailItem = new SolreraDataTable(db, "PTRFILOPOSTING");
            dtDetailItem.FieldStructure = db.GetTableStructure("PTRFILOPOSTING").ToList();
            // The delete runs even when the document has no items, so a document whose items are
            // gone is left with no posting rows at all.
            if (postData.Count() > 0)
            {
                dtDetailItem.DeleteDataRows = postData.ToList();
                dtDetailItem.SaveNonCommit(Token);
            }
            if (dataList.Count() > 0)
            {
                // The delete list is cleared before the insert save reuses the same table object;
                // otherwise the second save would send the same deletions again.
                if (dtDetailItem.DeleteDataRows != null)
                {
                    dtDetailItem.DeleteDataRows.Clear();
                }
                dtDetailItem.NewDataRows = dataList;
                dtDetailItem.SaveNonCommit(Token);
            }
        }

        /// <summary>
        /// Returns the highest DocItemID stored for a document in the given table, or 0 when it has
        /// none. For example, items 1, 2 and 5 give 5. A caller can add one to the result to get
        /// the next item number.
        /// </summary>
        public int GetLastDocItemID(string tableName, string docNo)
        {
            int result = 0;
            List<WhereClause> whereClauses = new List<WhereClause>();
            whereClauses.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
            List<string> selectedFields = new List<string>();
            // The aggregate always returns one row. When the document has no items, MAX gives a
            // database null, its ToString is empty, and the result stays 0.
            selectedFields.Add("MAX(DocItemID) AS DocItemID");
            Dictionary<string, object> dictObj = db.GetData(tableName, selectedFields, whereClauses).FirstOrDefault();
            if (dictObj != null)
            {
                if (!string.IsNullOrWhiteSpace(dictObj["DocItemID"].ToString()))
                {
                    result = Convert.ToInt32(dictObj["DocItemID"].ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Closes one company period. It rebuilds that period's account balance rows from the
        /// posted transactions and the previous period's balances. It then sets the period's
        /// control status to "C" and logs the outcome. Failures are rolled back and logged with
        /// status "E" rather than rethrown, so the caller sees no exception.
        /// </summary>
        public void ClosingBalance(string company, string periode, string year, string Token)
        {
            string retMsg = string.Empty;
            UserData userData = UserData.GetByToken(Token);
            (db as DatabaseBase).EnableTransaction = true;
            // The finally block closes the transaction in every case, after either the commit or
            // the rollback in the inner handler.
            try
            {
                //=================================Eliminate account Profit========================================================
                {
                    string GLEliminate = "";
                    string GLEliminateEquity = "";
                    try
                    {
                        (db as DatabaseBase).Database.BeginTransaction(IsolationLevel.ReadUncommitted);
                        // The stored procedure is called before any balances are read, so its
                        // deletions are in place for the reads that follow in the same
                        // transaction.
                        string sqlTemp = "EXECUTE DELETEDATAUTOJURNALPROFIT '{0}', '{1}', '{2}', '{3}', '{4}' ";
                        sqlTemp = string.Format(sqlTemp, EscapeSql(year), EscapeSql(periode), EscapeSql(company), GLEliminate, GLEliminateEquity);
                        db.GetDataDictionaryByQuery(sqlTemp, ref retMsg);
                        retMsg = string.Empty;

                        List<WhereClause> whereGetGLProfit = new List<WhereClause>();
                        string GlProfit = "";
                        whereGetGLProfit.Clear();
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "AccountSubTyp", Operator = WhereClauseOperator.Equal, TargetValue = "PR" });
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "AccountClass", Operator = WhereClauseOperator.Equal, TargetValue = "PR" });
                        // Finds the profit account as the first chart-of-accounts row whose
                        // subtype and class are both "PR". At least one such row must exist,
                        // because the result is indexed directly.
                        List<Dictionary<string, object>> dictPro = db.GetData("PCMFILOCOAGL", whereGetGLProfit).ToList();
                        GlProfit = dictPro.FirstOrDefault()["GlAccount"].ToString();

                        // Sums the period's postings per company, business unit, account,
                        // currency, cost center and sub-ledger. The profit account is left out, so
                        // its movement never feeds its own balance. The result is the movement of
                        // the period, not a balance.
                        string sqlBalanceCurrent = " SELECT (FiscalYear+FiscalPeriod) AS FiscalPeriodYear, FiscalPeriod,FiscalYear ,CompanyID ,BusinessUnit,GLAccountID AS GlAccount, Currency,  CompanyCurrency,SUM(AmountDebet) AS AmountDebet ,SUM(AmountCredit) AS AmountCredit ,  SUM(AmountDebetCompCurr) AS AmountDebetCompCurr , SUM(AmountCreditCompCurr) AS AmountCreditCompCurr  , BusinessUnit, CostCenter, SLID, SLType  FROM  PTRFILOPOSTING WITH(NOLOCK)  WHERE FiscalPeriod = '{0}' AND FiscalYear = '{1}' AND CompanyID = '{2}' AND GLAccountID <> '{3}'  GROUP BY FiscalPeriod,FiscalYear,CompanyID,BusinessUnit, GLAccountID,Currency,CompanyCurrency  , BusinessUnit, CostCenter, SLID, SLType ";
                        sqlBalanceCurrent = string.Format(sqlBalanceCurrent, EscapeSql(periode), EscapeSql(year), EscapeSql(company), EscapeSql(GlProfit));
                        List<Dictionary<string, object>> dtTrxBalanceCurrent = db.GetDataDictionaryByQuery(sqlBalanceCurrent, ref retMsg).ToList();
                        string sqlComplistClosing = string.Format(" EXEC PFILOGETACCCOMPCLOSING '{0}', '{1}','{2}' ", EscapeSql(company), EscapeSql(year), EscapeSql(periode));
                        // This procedure supplies the list of account lines to close; each
                        // returned row is updated in place below and becomes a new balance row.
                        List<Dictionary<string, object>> dtTrxComplistClosing = db.GetDataDictionaryByQuery(sqlComplistClosing, ref retMsg).ToList();
                        whereGetGLProfit.Clear();
                        // With the clause list emptied, this reads every account in the chart.
                        // Each closing line then looks up its subtype and account type here.
                        List<Dictionary<string, object>> GLAccount = db.GetData("PCMFILOCOAGL", whereGetGLProfit).ToList();
                        int period = Convert.ToInt32(periode);
                        int yearBalanceLast = Convert.ToInt32(year);
                        string PeriodBalanceLast = string.Empty;
                        string YearBalanceLast = string.Empty;
                        // Works out the previous period. Period 1 of year Y rolls back to period
                        // "12" of year Y-1. Any other period is decremented and zero-padded, so
                        // "05" gives "04" and "11" gives "10". The padding keeps the value
                        // matching the two-digit text stored in FiscalPeriod.
                        if (period == 1)
                        {
                            PeriodBalanceLast = "12";
                            YearBalanceLast = (yearBalanceLast - 1).ToString();
                        }
                        else
                        {
                            PeriodBalanceLast = (period - 1).ToString();
                            if (PeriodBalanceLast.Length == 1)
                            {
                                PeriodBalanceLast = "0" + PeriodBalanceLast;
                            }
                            YearBalanceLast = year;
                        }
                        whereGetGLProfit.Clear();
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "CompanyID", Operator = WhereClauseOperator.Equal, TargetValue = company });
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "FiscalPeriod", Operator = WhereClauseOperator.Equal, TargetValue = PeriodBalanceLast });
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "FiscalYear", Operator = WhereClauseOperator.Equal, TargetValue = YearBalanceLast });
                        // These are the previous period's closing balances, which serve as the
                        // opening amounts for this period.
                        List<Dictionary<string, object>> dtTrxBalanceLast = db.GetData("PTRFICOMPACCBALANCE", whereGetGLProfit).ToList();
                        whereGetGLProfit.Clear();
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "CompanyID", Operator = WhereClauseOperator.Equal, TargetValue = company });
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "FiscalPeriod", Operator = WhereClauseOperator.Equal, TargetValue = periode });
                        whereGetGLProfit.Add(new WhereClause() { FieldName = "FiscalYear", Operator = WhereClauseOperator.Equal, TargetValue = year });
                        // These are the balance rows already stored for this period. They supply
                        // the profit account's balance below and are deleted by InsertBalance
                        // before the new rows are written, so closing a period again replaces its
                        // balances.
                        List<Dictionary<string,object>> dtTrxBalanceCurrentAcc = db.GetData("PTRFICOMPACCBALANCE", whereGetGLProfit).ToList();
                        foreach (var aComp in dtTrxComplistClosing)
                        {
                            // get previous period balance
                            var BalanceLast = dtTrxBalanceLast.Where(x => Equals(x["GlAccount"], aComp["GlAccount"]) && Equals(x["CompanyID"], aComp["CompanyID"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["Currency"], aComp["Currency"]) && Equals(x["CompanyCurrency"], aComp["CompanyCurrency"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["CostCenter"], aComp["CostCenter"]) && Equals(x["SLID"], aComp["SLID"]) && Equals(x["SLType"], aComp["SLType"])).FirstOrDefault();
                            // get balance current
                            var BalanceCurrent = dtTrxBalanceCurrentAcc.Where(x => Equals(x["GlAccount"], aComp["GlAccount"]) && Equals(x["CompanyID"], aComp["CompanyID"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["Currency"], aComp["Currency"]) && Equals(x["CompanyCurrency"], aComp["CompanyCurrency"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["CostCenter"], aComp["CostCenter"]) && Equals(x["SLID"], aComp["SLID"]) && Equals(x["SLType"], aComp["SLType"])).FirstOrDefault();
                            // get trx current
                            var ItemTrx = dtTrxBalanceCurrent.Where(x => Equals(x["GlAccount"], aComp["GlAccount"]) && Equals(x["CompanyID"], aComp["CompanyID"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["Currency"], aComp["Currency"]) && Equals(x["CompanyCurrency"], aComp["CompanyCurrency"]) && Equals(x["BusinessUnit"], aComp["BusinessUnit"]) && Equals(x["CostCenter"], aComp["CostCenter"]) && Equals(x["SLID"], aComp["SLID"]) && Equals(x["SLType"], aComp["SLType"])).FirstOrDefault();
                            // Each closing line is matched to the three data sets on the full set
                            // of dimensions; only the first match of each is used. The account
                            // itself is matched on GlAccount alone.
                            Dictionary<string, object> GLItems = GLAccount.Where(x => Equals(x["GlAccount"], aComp["GlAccount"])).FirstOrDefault();

                            // Any missing transaction row or blank amount counts as "0", so a line
                            // with no movement still gets a balance carried forward.
                            string DebitTrxCompCurr = ItemTrx == null ? "0" : !string.IsNullOrWhiteSpace(ItemTrx["AmountDebetCompCurr"].ToString()) ? ItemTrx["AmountDebetCompCurr"].ToString() : "0";
                            string CreditTrxCompCurr = ItemTrx == null ? "0" : !string.IsNullOrWhiteSpace(ItemTrx["AmountCreditCompCurr"].ToString()) ? ItemTrx["AmountCreditCompCurr"].ToString() : "0";
                            string DebitTrx = ItemTrx == null ? "0" : !string.IsNullOrWhiteSpace(ItemTrx["AmountDebet"].ToString()) ? ItemTrx["AmountDebet"].ToString() : "0";
                            string CreditTrx = ItemTrx == null ? "0" : !string.IsNullOrWhiteSpace(ItemTrx["AmountCredit"].ToString()) ? ItemTrx["AmountCredit"].ToString() : "0";
                            //add header balanceNew
                            aComp["FiscalPeriod"] = periode;
                            aComp["FiscalYear"] = year;
                            aComp["AmountDebet"] = DebitTrx;
                            aComp["AmountCredit"] = CreditTrx;
                            aComp["AmountDebetCompCurr"] = DebitTrxCompCurr;
                            aComp["AmountCreditCompCurr"] = CreditTrxCompCurr;
                            // When a previous balance exists, its currencies override the line's
                            // currencies; if that previous value is blank, the currency becomes
                            // empty.
                            aComp["Currency"] = BalanceLast == null ? aComp["Currency"].ToString() : !string.IsNullOrWhiteSpace(BalanceLast["Currency"].ToString()) ? BalanceLast["Currency"].ToString() : "";
                            aComp["CompanyCurrency"] = BalanceLast == null ? aComp["CompanyCurrency"].ToString() : !string.IsNullOrWhiteSpace(BalanceLast["CompanyCurrency"].ToString()) ? BalanceLast["CompanyCurrency"].ToString() : "";

                            string AmountEndingBalance = "0";
                            string AmountEndingBalanceCompCurr = "0";
                            string AmountPreEndingBalance = BalanceLast == null ? "0" : !string.IsNullOrWhiteSpace(BalanceLast["AmountBalance"].ToString()) ? BalanceLast["AmountBalance"].ToString() : "0";
                            string AmountPreEndingBalanceCompCurr = BalanceLast == null ? "0" : !string.IsNullOrWhiteSpace(BalanceLast["AmountBalanceCompCurr"].ToString()) ? BalanceLast["AmountBalanceCompCurr"].ToString() : "0";
                            string EndingCurrent = BalanceCurrent == null ? "0" : !string.IsNullOrWhiteSpace(BalanceCurrent["AmountBalance"].ToString()) ? BalanceCurrent["AmountBalance"].ToString() : "0";
                            string EndingCurrentCompCurr = BalanceCurrent == null ? "0" : !string.IsNullOrWhiteSpace(BalanceCurrent["AmountBalanceCompCurr"].ToString()) ? BalanceCurrent["AmountBalanceCompCurr"].ToString() : "0";
                            string AccountType = GLItems == null ? "" : !string.IsNullOrWhiteSpace(GLItems["AccountType"].ToString()) ? GLItems["AccountType"].ToString() : "";
                            // At the first period of a year, accounts of type "PL" start from zero
                            // instead of carrying the previous year's balance. The check compares
                            // the raw text, so only the exact value "01" triggers it.
                            if (periode == "01" && AccountType == "PL")
                            {
                                AmountPreEndingBalance = "0";
                                AmountPreEndingBalanceCompCurr = "0";
                            }
                            // The ending balance is the opening amount plus the movement, signed
                            // by the account's normal side. IN and LI are credit-normal: opening
                            // 100, credit 30 and debit 10 give 120. EX and AS are debit-normal:
                            // opening 100, debit 30 and credit 10 give 120. PR copies this
                            // period's stored balance unchanged. Any other subtype, or an unknown
                            // account, keeps the balance at "0".
                            switch (GLItems == null ? "" : GLItems["AccountSubTyp"].ToString())
                            {
                                case "IN":
                                    AmountEndingBalance = (Convert.ToDecimal(AmountPreEndingBalance) + Convert.ToDecimal(CreditTrx) - Convert.ToDecimal(DebitTrx)).ToString();
                                    AmountEndingBalanceCompCurr = (Convert.ToDecimal(AmountPreEndingBalanceCompCurr) + Convert.ToDecimal(CreditTrxCompCurr) - Convert.ToDecimal(DebitTrxCompCurr)).ToString();
                                    break;
                                case "EX":
                                    AmountEndingBalance = (Convert.ToDecimal(AmountPreEndingBalance) + Convert.ToDecimal(DebitTrx) - Convert.ToDecimal(CreditTrx)).ToString();
                                    AmountEndingBalanceCompCurr = (Convert.ToDecimal(AmountPreEndingBalanceCompCurr) + Convert.ToDecimal(DebitTrxCompCurr) - Convert.ToDecimal(CreditTrxCompCurr)).ToString();
                                    break;
                                case "AS":
                                    AmountEndingBalance = (Convert.ToDecimal(AmountPreEndingBalance) + Convert.ToDecimal(DebitTrx) - Convert.ToDecimal(CreditTrx)).ToString();
                                    AmountEndingBalanceCompCurr = (Convert.ToDecimal(AmountPreEndingBalanceCompCurr) + Convert.ToDecimal(DebitTrxCompCurr) - Convert.ToDecimal(CreditTrxCompCurr)).ToString();
                                    break;
                                case "LI":
                                    AmountEndingBalance = (Convert.ToDecimal(AmountPreEndingBalance) + Convert.ToDecimal(CreditTrx) - Convert.ToDecimal(DebitTrx)).ToString();
                                    AmountEndingBalanceCompCurr = (Convert.ToDecimal(AmountPreEndingBalanceCompCurr) + Convert.ToDecimal(CreditTrxCompCurr) - Convert.ToDecimal(DebitTrxCompCurr)).ToString();
                                    break;
                                case "PR":
                                    AmountEndingBalance = Convert.ToDecimal(EndingCurrent).ToString();
                                    AmountEndingBalanceCompCurr = Convert.ToDecimal(EndingCurrentCompCurr).ToString();
                                    break;
                                default: break;
                            }
                            aComp["AmountBalance"] = AmountEndingBalance;
                            aComp["AmountBalanceCompCurr"] = AmountEndingBalanceCompCurr;
                            aComp["CreateBy"] = userData.UserName;
                            aComp["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            aComp["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            aComp["ChangeBy"] = userData.UserName;
                        }
                        // InsertBalance reads these two members, so they must be assigned before
                        // it is called.
                        AccBalance = dtTrxComplistClosing;
                        AccBalanceCurrent = dtTrxBalanceCurrentAcc;
                        InsertBalance(Token);
                        // The period is marked and logged only after the balances are saved, and
                        // all three steps happen before the commit.
                        UpdateStatusAccountControl(company, year, periode, Token);
                        InsertLogClosing("S", "Succes", company, year, periode, userData.UserName);
                        (db as DatabaseBase).Database.CommitTransaction();
                        // Runs after the commit, so the balances written above are already
                        // committed when it starts; an exception from it still ends in the handler
                        // below.
                        ProfitBalance(company, periode, year, Token);
                    }
                    catch (Exception ex)
                    {
                        (db as DatabaseBase).Database.RollBackTransaction();
                        // The error log is written after the rollback and records the exception
                        // text for this company, year and period.
                        InsertLogClosing("E", ex.Message, company, year, periode, userData.UserName);
                    }

                }
            }
            finally
            {
                (db as DatabaseBase).Database.CloseTransaction();
            }
        }
        /// <summary>
        /// Writes a period's new balance rows from the AccBalance and AccBalanceCurrent members,
        /// which must be set first. The rows already stored for the period are deleted before the
        /// new ones are inserted. An empty AccBalance leaves the period with no balance rows once
        /// the old ones are removed.
        /// </summary>
        public void InsertBalance(string Token)
        {
            SolreraDataTable dtAccBalance = new SolreraDataTable(db, "PTRFICOMPACCBALANCE");
            dtAccBalance.FieldStructure = db.GetTableStructure("PTRFICOMPACCBALANCE").ToList();
            if (AccBalanceCurrent.Count() > 0)
            {
                dtAccBalance.DeleteDataRows = AccBalanceCurrent.ToList();
                dtAccBalance.SaveNonCommit(Token);
            }
            if (AccBalance.Count() > 0)
            {
                if (dtAccBalance.DeleteDataRows != null)
                {
                    // Clearing the delete list keeps the insert save from sending the same
                    // deletions a second time.
                    dtAccBalance.DeleteDataRows.Clear();
                }
                dtAccBalance.NewDataRows = AccBalance;
                dtAccBalance.SaveNonCommit(Token);
            }
        }
        /// <summary>
        /// Sets the control row for one company, year and period to status "C". Only the key fields
        /// and Status are supplied, so the update touches nothing else in that row.
        /// </summary>
        public void UpdateStatusAccountControl(string company, string year, string period, string token)
        {
            SolreraDataTable dtItem = new SolreraDataTable(db, "PTRACCCONTROL");
            dtItem.FieldStructure = db.GetTableStructure("PTRACCCONTROL").ToList();
            List<Dictionary<string, object>> accC = new List<Dictionary<string, object>>();
            Dictionary<string, object> accControl = new Dictionary<string, object>();
            accControl.Add("CompanyID", company);
            accControl.Add("FiscalYear", year);
            accControl.Add("FiscalPeriod", period);
            accControl.Add("Status", "C");
            accC.Add(accControl);
            dtItem.UpdateDataRows = accC;
            dtItem.SaveNonCommit(token);
        }
        /// <summary>
        /// Records one closing log entry per company, period and year, replacing any earlier entry
        /// for the same combination. This goes through a database object created here, not the
        /// shared db. Status is "S" on success and "E" on failure, with the message in Log.
        /// </summary>
        public void InsertLogClosing(string status, string Log, string company, string year, string period, string user)
        {
            IDatabase CDB = DatabaseFactory.Create();
            List<WhereClause> Where = new List<WhereClause>();
            Where.Add(new WhereClause { FieldName = "CompanyID", Operator = WhereClauseOperator.Equal, TargetValue = company });
            Where.Add(new WhereClause { FieldName = "Period", Operator = WhereClauseOperator.Equal, TargetValue = period });
            Where.Add(new WhereClause { FieldName = "Year", Operator = WhereClauseOperator.Equal, TargetValue = year });
            // The existing entry is deleted before the insert, so a rerun leaves the latest
            // outcome rather than a second row.
            CDB.DeleteData("PTRCLOSINGLOG", Where);
            List<SolreraDataField> fields = new List<SolreraDataField>();
            fields.Add(new SolreraDataField { FieldName = "CompanyID", FieldDataType = DataType.Text, DataValue = company });
            fields.Add(new SolreraDataField { FieldName = "Period", FieldDataType = DataType.Text, DataValue = period });
            fields.Add(new SolreraDataField { FieldName = "Year", FieldDataType = DataType.Text, DataValue = year });
            fields.Add(new SolreraDataField { FieldName = "Status", FieldDataType = DataType.Text, DataValue = status });
            fields.Add(new SolreraDataField { FieldName = "Log", FieldDataType = DataType.Text, DataValue = Log });
            fields.Add(new SolreraDataField { FieldName = "RunningAt", FieldDataType = DataType.Text, DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) });
            fields.Add(new SolreraDataField { FieldName = "RunningBy", FieldDataType = DataType.Text, DataValue = user });
            CDB.InsertData("PTRCLOSINGLOG", fields);
        }
        /// <summary>
        /// Maps a status word to a period control code and records it. "open" gives "O", "check"
        /// gives "C1", "correction" gives "C2", "finish" gives "F" and "delete" gives "D". Both
        /// "close" and "running" give "R", but only "close" also runs the closing. The match is
        /// case-sensitive, and any other word does nothing.
        /// </summary>
        public void AccountingPeriodControl(string company, string period, string year, string action, string status, string Token, ref SolreraMessage errorMessage)
        {
            switch (status)
            {
                case "open": CreateAccountingPeriodControl(company, period, year, action, "O", Token, ref errorMessage);
                    break;
                case "close":
                    // The "R" status is recorded before ClosingBalance starts; a successful
                    // closing then sets the control status to "C". Closing failures are only
                    // logged and do not reach errorMessage.
                    CreateAccountingPeriodControl(company, period, year, action, "R", Token, ref errorMessage);
                    ClosingBalance(company, period, year, Token);
                    break;
                case "check": CreateAccountingPeriodControl(company, period, year, action, "C1", Token, ref errorMessage);
                    break;
                case "correction": CreateAccountingPeriodControl(company, period, year, action, "C2", Token, ref errorMessage);
                    break;
                case "finish": CreateAccountingPeriodControl(company, period, year, action, "F", Token, ref errorMessage);
                    break;
                case "delete": CreateAccountingPeriodControl(company, period, year, action, "D", Token, ref errorMessage);
                    break;
                case "running": CreateAccountingPeriodControl(company, period, year, action, "R", Token, ref errorMessage);
                    break;
                default: break;
            }
        }
    }
}

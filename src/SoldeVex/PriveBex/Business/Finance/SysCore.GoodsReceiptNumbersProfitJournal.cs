/*
 * Creates finance documents directly in the database and fetches document numbers from stored
 * procedures. GenerateAP takes the next running number for the finance header table, then inserts
 * an AP header and one item per configured posting rule, all in one read-committed transaction.
 * GenerateInvoiceNo and GenerateFakturNo each run a stored procedure over a separate DbAccess
 * connection built from the "SolreraDataAccess" config section, and return a column of the first
 * row. GenerateJurnalProfit shapes a GL header and items from template rows and configured
 * accounts. It sets the period's PTRACCCONTROL status to 'O', saves through SaveDocument, then
 * sets the status back to 'C', and it also does this when saving fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System.Configuration;
using SoldeVex.PriveBex.Data.Element;
using System.Data;
using System.Globalization;

using SoldeVex.PriveBex.Service.Data.Contract;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.Finance
{
    /// <summary>
    /// Core System Class
    /// </summary>
    public partial class SysCore
    {
        /// <summary>
        /// Generate AP
        /// </summary>        
        /// <param name="DocType"> Document Type </param>
        /// <param name="CustomerID"> Customer ID </param>
        /// <param name="Token"> Token </param>
        public void GenerateAP(string TransType, string DocType, string RCSPID, string ProcessID, string CompanyID, string BusinessUnit, string CustomerID, string DocDate, string RCSPDescription, string Currency, decimal pajak, decimal ar, decimal income, decimal map, string DocItemRef, string Token)
        {
            // The resolved user's UserName stamps CreateBy and ChangeBy on the header and items,
            // and ChangeBy on the number table row.
            UserData userData = UserData.GetByToken(Token);

            string lr_err, lr_success;
            lr_err = string.Empty;
            lr_success = string.Empty;

            // The transaction opened on this connection's inner Database covers the number update,
            // the header insert and every item insert. A failure in any of them rolls back all of
            // them, so the running number is only used up when the whole AP document commits.
            IDatabase Database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> lopDict = new List<Dictionary<string, object>>();
            try
            {
                ((DatabaseBase)Database).Database.BeginTransaction(IsolationLevel.ReadCommitted);
                #region Generate DocNo


                string ls_ZeroText = "";
                string ls_number = "";
                string ls_NumberSeq = "";
                var ls_FieldName = string.Empty;

                var plc_docFinance = new List<WhereClause>();
                plc_docFinance.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "PTRFINANCEHEAD" });
                // Reads the numbering row keyed by TableName 'PTRFINANCEHEAD'. FirstOrDefault
                // gives null when no such row exists, and then the numbering block below is
                // skipped.
                var pdoc_NumberDoc = Database.GetData("PCMBSENTERPRISENUMBERDOC", plc_docFinance).FirstOrDefault();
                if (pdoc_NumberDoc != null)
                {
                    // The text length of CurrentID sets the width of the new document number, so
                    // the stored value must hold only digits for long.Parse below.
                    ls_NumberSeq = pdoc_NumberDoc["CurrentID"].ToString();
                    ls_FieldName = pdoc_NumberDoc["FieldName"].ToString();
                }
                if (!string.IsNullOrEmpty(ls_FieldName))
                {
                    // Builds a string of zeros as long as the current ID, for example "000000" for
                    // "000123".
                    for (int i = 0; i < ls_NumberSeq.Length; i++)
                    {
                        ls_ZeroText = ls_ZeroText + "0";
                    }
                    // Increments the number and left-pads it to the old width: "000123" gives 124,
                    // then "000" + "124" = "000124". If the increment adds a digit, as with "999"
                    // to 1000, the Substring length goes negative and throws
                    // ArgumentOutOfRangeException. The catch below then rolls back and rethrows. A
                    // non-numeric CurrentID makes long.Parse throw, with the same result.
                    ls_number = (long.Parse(ls_NumberSeq) + 1).ToString();
                    ls_number = ls_ZeroText.Substring(0, ls_ZeroText.Length - ls_number.Length) + ls_number;

                    StringBuilder lsb_Query1 = new StringBuilder();
                    // Writes the new number back with the user and a timestamp inside the same
                    // transaction, so concurrent callers see the row as changed only after commit.
                    string ls_Query1 = string.Format("UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = '" + ls_number + "' , ChangeBy = '" + EscapeSql(userData.UserName) + "' , ChangeDate = '" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' WHERE TableName = 'PTRFINANCEHEAD' ");

                    lsb_Query1.Append(ls_Query1);
                    DbParameter[] larrArgParam = new DbParameter[] { };
                    result = ((DatabaseBase)Database).Database.ExecuteQuery(lsb_Query1.ToString(), larrArgParam);

                    lopDict.AddRange(result);
                }
                #endregion Generate DocNo

                #region Insert Header


                StringBuilder lsb_Query2 = new StringBuilder();

                DbParameter[] larrArgParam2 = new DbParameter[] { };


                // DocType is written as the literal 'AP', DocTypeRef as 'RCSP', and RCSPID fills
                // both IntDocRef and DocIDRef. FiscalYear is LEFT(DocDate,4) and FiscalPeriod is
                // SUBSTRING(DocDate,5,2), so DocDate must be yyyyMMdd text: the first four
                // characters become the year and characters five and six the period. PostingDate
                // repeats DocDate. InvoiceNumber and FakturNumber are inserted empty.
                string ls_Query2 = string.Format("INSERT INTO [dbo].[PTRFINANCEHEAD] ([DocNo],[DocType],[DocDate],[DocStatus],[Description],[FiscalYear],[FiscalPeriod],[CompanyID] ,[IntDocRef],[BusinessUnit],[PostingDate],[Curency],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] ,[CustomerID],[InvoiceNumber],[FakturNumber],[TransTypeRef],[DocTypeRef],[DocIDRef],[DocItemRef] ,[ProcessID]) VALUES ('" + ls_number + "' ,'AP' ,'" + EscapeSql(DocDate) + "' ,'" + 1 + "' ,'" + EscapeSql(RCSPDescription) + "' ,LEFT('" + EscapeSql(DocDate) + "',4) ,SUBSTRING('" + EscapeSql(DocDate) + "',5,2) ,'" + EscapeSql(CompanyID) + "' ,'" + EscapeSql(RCSPID) + "' ,'" + EscapeSql(BusinessUnit) + "' ,'" + EscapeSql(DocDate) + "' ,'" + EscapeSql(Currency) + "' ,'" + EscapeSql(userData.UserName) + "' ,'" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' ,'" + EscapeSql(userData.UserName) + "' ,'" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' ,'" + EscapeSql(CustomerID) + "' ,'' ,'' ,'" + EscapeSql(TransType) + "' ,'RCSP' ,'" + EscapeSql(RCSPID) + "' ,'"+ EscapeSql(DocItemRef) + "' ,'"+ EscapeSql(ProcessID) + "' )");


                lsb_Query2.Append(ls_Query2);

                result = ((DatabaseBase)Database).Database.ExecuteQuery(lsb_Query2.ToString(), larrArgParam2);

                lopDict.AddRange(result);


                #endregion Insert Header

                // Item sequence number. It becomes DocItemID and starts at 1 for the first rule
                // row.
                Int32 liSeqNo = 0;
                #region Insert Pajak
                var plc_Pajak = new List<WhereClause>();
                plc_Pajak.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = "AP" });
                plc_Pajak.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = "RCSP" });

                // Posting rules come from PCMFILOGENERATEFINDOC rows with DocType 'AP' and
                // DocTypeRef 'RCSP', and each row becomes one item. With no rows the header is
                // still inserted and committed without items.
                var pdt_DetailPajak = Database.GetData("PCMFILOGENERATEFINDOC", plc_Pajak).ToList();
                if (pdt_DetailPajak.Count() > 0)
                {

                    liSeqNo = 0;
                    foreach (Dictionary<string, object> ldic_Detail in pdt_DetailPajak)
                    {
                        liSeqNo += 1;
                        string ls_SubLedger = string.Empty;
                        string ls_AmountDebet = "0";
                        string ls_AmountCredit = "0";

                       
                        // The GL account is the rule's Debit column when that is non-empty,
                        // otherwise its Credit column.
                        if (ldic_Detail["Debit"].ToString() != "")
                        {
                            ls_SubLedger = ldic_Detail["Debit"].ToString();
                        }
                        else
                        {
                            ls_SubLedger = ldic_Detail["Credit"].ToString();
                        }

                        // The same test picks the side: each rule posts the ar amount, as a debit
                        // when Debit is filled and as a credit otherwise. The opposite side is 0.
                        if (ldic_Detail["Debit"].ToString() != "")
                        {
                            // InvariantCulture keeps '.' as the decimal separator in the SQL text.
                            // For example 1500.25 stays "1500.25" rather than "1500,25", which
                            // would split into two values in the VALUES list.
                            ls_AmountDebet = ar.ToString(CultureInfo.InvariantCulture);
                            ls_AmountCredit = "0";
                        }
                        else
                        {
                            ls_AmountDebet = "0";
                            ls_AmountCredit = ar.ToString(CultureInfo.InvariantCulture);
                        }



                        StringBuilder lsb_QueryItem = new StringBuilder();

                        DbParameter[] larrArgParamItem = new DbParameter[] { };


                        // D/K and AccountGroup come straight from the rule row. Currency and
                        // CompanyCurrency are the literal 'IDR', the company-currency amounts
                        // repeat the transaction amounts, and ItemStatus is '0'. The amounts are
                        // spliced in unquoted as numeric literals.
                        string ls_QueryItem = string.Format("INSERT INTO [dbo].[PTRFINANCEITEM] ([DocNo],[DocItemID],[FiscalYear],[FiscalPeriod],[CompanyID],[DocItemRef],[BusinessUnit] ,[DKFlag],[AccountGroup],[GLAccountID],[Currency],[SubLedgerType],[SubLedgerID] ,[CostCenter],[ProductID],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] ,[AmountDebet],[AmountCredit],[AmountDebetCompCurr],[AmountCreditCompCurr] ,[CompanyCurrency],[ItemStatus]) VALUES ( '" + ls_number + "' ,'" + liSeqNo + "' ,LEFT('"+ EscapeSql(DocDate) + "',4) ,SUBSTRING('" + EscapeSql(DocDate) + "',5,2) ,'" + EscapeSql(CompanyID) + "' ,'' ,'" + EscapeSql(BusinessUnit) + "' ,'" + ldic_Detail["D/K"].ToString() + "' ,'" + ldic_Detail["AccountGroup"].ToString() + "' ,'" + ls_SubLedger + "' ,'IDR' ,'' ,'' ,'' ,'' ,'" + EscapeSql(userData.UserName) + "' ,'" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' ,'" + EscapeSql(userData.UserName) + "' ,'" + DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now) + "' ," + ls_AmountDebet + " ," + ls_AmountCredit + " ," + ls_AmountDebet + " ," + ls_AmountCredit + " ,'IDR' ,'0' )");

                        lsb_QueryItem.Append(ls_QueryItem);

                        result = ((DatabaseBase)Database).Database.ExecuteQuery(lsb_QueryItem.ToString(), larrArgParamItem);

                        lopDict.AddRange(result);

                    }
                  }
                #endregion Insert Pajak

                ((DatabaseBase)Database).Database.CommitTransaction();
            }
            catch (Exception error)
            {
                // Keeps the message, rolls back the whole document, and rethrows with the original
                // stack. The finally block closes the transaction on both the success and the
                // failure path.
                lr_success = error.Message;
                ((DatabaseBase)Database).Database.RollBackTransaction();
                throw;
            }
            finally
            {
                ((DatabaseBase)Database).Database.CloseTransaction();
            }
        }

        /// <summary>
        /// Generate Invoice No
        /// </summary>
        /// <param name="FiscalYear">Fiscal Year</param>
        /// <param name="DocType">Document Type</param>
        /// <param name="Token">Token</param>
        /// <returns>Invoice No</returns>
        public string GenerateInvoiceNo(string FiscalYear, string DocType, string Token)
        {
            // Resolves the session from the token before any query runs.
            UserData userData = UserData.GetByToken(Token);

            string lr_err, lr_success;
            lr_err = string.Empty;
            lr_success = string.Empty;
            var lr_InvoiceNo = string.Empty;

            IDatabase Database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> lopDict = new List<Dictionary<string, object>>();
            try
            {
                StringBuilder lsb_Query2 = new StringBuilder();

                // Connection settings come from the "SolreraDataAccess" section. If the section is
                // missing, the 'as' cast gives null, the DbAccess construction throws, and the
                // catch makes the method return an empty string.
                DataConfigSection DBConfig2 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // Runs PFILOGENERATEINVOICENO with the fiscal year and document type as quoted,
                // escaped arguments.
                string ls_Query2 = string.Format("Execute PFILOGENERATEINVOICENO '{0}', '{1}' ", EscapeSql(FiscalYear), EscapeSql(DocType));
                DbParameter[] larrArgParam2 = new DbParameter[] { };
                DbParameter[] larrOutParam2 = new DbParameter[] { };

                DbAccess LoDbAccess2 = new DbAccess(DBConfig2.DatabaseType,
                                                       DBConfig2.Server,
                                                       DBConfig2.Database,
                                                       DBConfig2.User,
                                                       DBConfig2.Password);

                lsb_Query2.Append(ls_Query2);

                // Errors reported by DbAccess arrive in lr_err by reference rather than as
                // exceptions.
                result = LoDbAccess2.ExecuteToDictionary(larrArgParam2, ref larrOutParam2, lsb_Query2.ToString(), ref lr_err);

                lopDict.AddRange(result);
                // Only the InvoiceNo column of the first returned row is used. With no rows the
                // result stays empty.
                if (lopDict.Count() > 0)
                {
                    lr_InvoiceNo = lopDict.FirstOrDefault()["InvoiceNo"].ToString();
                }
            }
            catch (Exception error)
            {
                lr_success = error.Message;
                ((DatabaseBase)Database).Database.RollBackTransaction();
            }
            // Exceptions are caught and not rethrown, so on any failure the caller gets an empty
            // string rather than an exception.
            return lr_InvoiceNo;
        }

        /// <summary>
        /// Generate Faktur No
        /// </summary>
        /// <param name="FiscalYear">Fiscal Year</param>
        /// <param name="DocType">Document Type</param>
        /// <param name="Token">Token</param>
        /// <returns>Faktur No</returns>
        public string GenerateFakturNo(string FiscalYear, string DocType, string Token)
        {
            UserData userData = UserData.GetByToken(Token);

            string lr_err, lr_success;
            lr_err = string.Empty;
            lr_success = string.Empty;
            string lr_FakturNo = string.Empty;

            IDatabase Database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> lopDict = new List<Dictionary<string, object>>();
            try
            {
                StringBuilder lsb_Query2 = new StringBuilder();

                DataConfigSection DBConfig2 = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // Same flow as GenerateInvoiceNo, but it calls PFILOGENERATEFAKTURNO and reads the
                // FakturNo column.
                string ls_Query2 = string.Format("Execute PFILOGENERATEFAKTURNO '{0}', '{1}' ", EscapeSql(FiscalYear), EscapeSql(DocType));
                DbParameter[] larrArgParam2 = new DbParameter[] { };
                DbParameter[] larrOutParam2 = new DbParameter[] { };

                DbAccess LoDbAccess2 = new DbAccess(DBConfig2.DatabaseType,
                                                       DBConfig2.Server,
                                                       DBConfig2.Database,
                                                       DBConfig2.User,
                                                       DBConfig2.Password);

                lsb_Query2.Append(ls_Query2);

                // Error text from DbAccess is returned in lr_err and not raised.
                result = LoDbAccess2.ExecuteToDictionary(larrArgParam2, ref larrOutParam2, lsb_Query2.ToString(), ref lr_err);

                lopDict.AddRange(result);
                if (lopDict.Count() > 0)
                {
                    lr_FakturNo = lopDict.FirstOrDefault()["FakturNo"].ToString();
                }
            }
            catch (Exception error)
            {
                lr_success = error.Message;
                ((DatabaseBase)Database).Database.RollBackTransaction();
            }
            // Empty when the procedure returns no rows or when any exception was caught.
            return lr_FakturNo;
        }

        /// <summary>
        /// Builds and saves an automatic GL profit journal for one company and period, and returns
        /// the document number that SaveDocument assigned. Any failure is rethrown after the period
        /// status is reset to 'C'.
        /// </summary>
        public string GenerateJurnalProfit(string FiscalYear, string FiscalPeriod, string CompanyID, string CostCenter, string BusinessUnit, string Currency,string CompCurrency, decimal AmountProfit, decimal AmoutProfitComp, string Token)
        {
            UserData userData = UserData.GetByToken(Token);

            string lr_err, lr_success;
            lr_err = string.Empty;
            lr_success = string.Empty;
            string lr_DocNo = string.Empty;

            IDatabase Database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> lopDict = new List<Dictionary<string, object>>();
            try
            {
                // Loads the parameter rows for the two keys 'AUTOJURNALPROFIT' and
                // 'AUTOJURNALLABABERJALAN'. Value1 is used below as the GL account and Value2 as
                // the D/C flag. The LEFT JOIN to the chart of accounts supplies AccountClass for
                // that account.
                string ls_Query = string.Format(" SELECT genparam.Value1, genparam.Value2, coa.AccountType, coa.AccountSubTyp, coa.AccountClass " +
                                                " FROM dbo.PCMEPGENPARAM AS genparam" +
                                                " LEFT JOIN dbo.PCMFILOCOAGL AS coa ON coa.GlAccount = genparam.Value1 " +
                                                " WHERE Parameter IN ( 'AUTOJURNALPROFIT', 'AUTOJURNALLABABERJALAN' ) ");
                List<Dictionary<string, object>> ldic_Jurnal = Database.GetDataDictionaryByQuery(ls_Query, ref lr_err).ToList();

                SolreraMessage lMessage = new SolreraMessage();
                string ls_SavedDocNo = string.Empty;

                #region Generate Header Information
                // The single header row only serves as a template for the column names, because
                // the loop below overwrites every value. If the table is empty, the header list
                // passed to SaveDocument is empty.
                string ls_QueryHeader = string.Format("SELECT TOP(1) * FROM dbo.PTRFINANCEHEAD");
                List<Dictionary<string, object>> LoopHeader = Database.GetDataDictionaryByQuery(ls_QueryHeader, ref lr_err).ToList();

                // The item table is sampled the same way. TOP(1) limits it to at most one template
                // row, which matters because loDetails.Add below throws ArgumentException on a
                // second "PTRFINANCEITEM" key.
                string ls_QueryDetail = string.Format("SELECT TOP(1) * FROM dbo.PTRFINANCEITEM");
                List<Dictionary<string, object>> LoopDetail = Database.GetDataDictionaryByQuery(ls_QueryDetail, ref lr_err).ToList();

                #region DynamicHeader
                foreach (Dictionary<string, object> item in LoopHeader)
                {
                    // Copies the keys to a list first, because assigning to a Dictionary entry
                    // while enumerating its Keys collection throws InvalidOperationException.
                    var headerableKeys = item.Keys.ToList();
                    foreach (string itemHeader in headerableKeys)
                    {
                        if(itemHeader == "DocType")
                        {
                            item[itemHeader] = "GL";
                        }
                        else if (itemHeader == "DocDate")
                        {
                            // DocDate is today in 8-character form, while CreateDate and
                            // ChangeDate use the 14-character timestamp form.
                            item[itemHeader] = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                        }
                        else if (itemHeader == "DocStatus")
                        {
                            item[itemHeader] = "9";
                        }
                        else if (itemHeader == "Description")
                        {
                            item[itemHeader] = "Auto Jurnal Profit";
                        }
                        else if (itemHeader == "FiscalYear")
                        {
                            item[itemHeader] = FiscalYear;
                        }
                        else if (itemHeader == "FiscalPeriod")
                        {
                            item[itemHeader] = FiscalPeriod;
                        }
                        else if (itemHeader == "FiscalPeriodYear")
                        {
                            // String plus char gives text in the form PP-YYYY, for example period
                            // "03" and year Y give "03-Y".
                            item[itemHeader] = FiscalPeriod + '-' + FiscalYear;
                        }
                        else if (itemHeader == "CompanyID")
                        {
                            item[itemHeader] = CompanyID;
                        }
                        else if (itemHeader == "PostingDate")
                        {
                            // The first day of the fiscal period as yyyyMMdd. This assumes a
                            // two-digit period, because a one-digit period yields only seven
                            // characters.
                            item[itemHeader] = FiscalYear + FiscalPeriod + "01";
                        }
                        else if (itemHeader == "Curency")
                        {
                            item[itemHeader] = Currency;
                        }
                        else if (itemHeader == "CreateBy")
                        {
                            item[itemHeader] = userData.UserName;
                        }
                        else if (itemHeader == "CreateDate")
                        {
                            item[itemHeader] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                        else if (itemHeader == "ChangeBy")
                        {
                            item[itemHeader] = userData.UserName;
                        }
                        else if (itemHeader == "ChangeDate")
                        {
                            item[itemHeader] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                        else if (itemHeader == "ProcessID" || itemHeader == "IntDocRef" || itemHeader == "DocTypeRef" || itemHeader == "TransTypeRef")
                        {
                            item[itemHeader] = "";
                        }
                        else
                        {
                            // Every header column not listed above, including DocNo, is sent as
                            // null.
                            item[itemHeader] = null;
                        }
                    }
                }
                #endregion DynamicHeader

                #endregion Generate Header Information

                #region Jurnal i
                // Builds one entry per configured account. Each entry maps "PTRFINANCEITEM" to a
                // single item row built from the template's columns.
                List<Dictionary<string, object>> jurnal = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> i in ldic_Jurnal)
                {
                    Dictionary<string, object> loDetails = new Dictionary<string, object>();
                    // Value2 is expected to be "D" or "C". Any other flag leaves every amount
                    // column on the item at 0.
                    string dktype = i["Value2"].ToString();
                    string glAccount = i["Value1"].ToString();
                    string accountClass = i["AccountClass"].ToString();
                    foreach (Dictionary<string, object> j in LoopDetail)
                    {
                        Dictionary<string, object> itemDetilList = new Dictionary<string, object>();
                        #region DynamicColumn
                        var itemableKeys = j.Keys.ToList();
                        foreach (string itemKey in itemableKeys)
                        {
                            if (itemKey == "DocItemID" || itemKey == "DocNo")
                            {
                                // DocNo and DocItemID are left blank on each item, and
                                // ls_SavedDocNo comes back from SaveDocument.
                                itemDetilList[itemKey] = "";
                            }
                            else if (itemKey == "FiscalYear")
                            {
                                itemDetilList[itemKey] = FiscalYear;
                            }
                            else if (itemKey == "FiscalPeriod")
                            {
                                itemDetilList[itemKey] = FiscalPeriod;
                            }
                            else if (itemKey == "CompanyID")
                            {
                                itemDetilList[itemKey] = CompanyID;
                            }
                            else if (itemKey == "DKFlag")
                            {
                                itemDetilList[itemKey] = dktype;
                            }
                            else if (itemKey == "Currency")
                            {
                                itemDetilList[itemKey] = Currency;
                            }
                            else if (itemKey == "CompanyCurrency")
                            {
                                itemDetilList[itemKey] = CompCurrency;
                            }
                            else if (itemKey == "AccountGroup")
                            {
                                itemDetilList[itemKey] = accountClass;
                            }
                            else if (itemKey == "GLAccountID")
                            {
                                itemDetilList[itemKey] = glAccount;
                            }
                            else if (itemKey == "AmountDebet")
                            {
                                // The debit/credit flag puts AmountProfit on one side only. For
                                // example, parameter rows flagged D and C with an AmountProfit of
                                // 1000 produce a 1000 debit item and a 1000 credit item, so the
                                // journal balances.
                                if (dktype == "D")
                                {
                                    itemDetilList[itemKey] = AmountProfit; 
                                }
                                else
                                {
                                    itemDetilList[itemKey] = 0;
                                }
                            }
                            else if (itemKey == "AmountCredit")
                            {
                                if (dktype == "C")
                                {
                                    itemDetilList[itemKey] = AmountProfit; 
                                }
                                else
                                {
                                    itemDetilList[itemKey] = 0;
                                }
                            }
                            else if (itemKey == "AmountDebetCompCurr")
                            {
                                // The company-currency columns follow the same flag, using
                                // AmoutProfitComp.
                                if (dktype == "D")
                                {
                                    itemDetilList[itemKey] = AmoutProfitComp; 
                                }
                                else
                                {
                                    itemDetilList[itemKey] = 0;
                                }
                            }
                            else if (itemKey == "AmountCreditCompCurr")
                            {
                                if (dktype == "C")
                                {
                                    itemDetilList[itemKey] = AmoutProfitComp; 
                                }
                                else
                                {
                                    itemDetilList[itemKey] = 0;
                                }
                            }
                            else if (itemKey == "ItemStatus")
                            {
                                itemDetilList[itemKey] = 2; 
                            }
                            else if (itemKey == "CreateDate")
                            {
                                // Item CreateDate is the first day of the fiscal period, not the
                                // current time.
                                itemDetilList[itemKey] = FiscalYear + FiscalPeriod + "01";
                            }
                            else if (itemKey == "ChangeBy")
                            {
                                itemDetilList[itemKey] = userData.UserName;
                            }
                            else if (itemKey == "ChangeDate")
                            {
                                itemDetilList[itemKey] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                            else if (itemKey == "ExchangeRate")
                            {
                                itemDetilList[itemKey] = 0;
                            }
                            else
                            {
                                // Columns not handled above, including CreateBy on items, are sent
                                // as null.
                                itemDetilList[itemKey] = null;
                            }
                        }
                        #endregion DynamicColumn

                        // Each item is tagged with FlagCrud "I" before being handed to
                        // SaveDocument.
                        itemDetilList["FlagCrud"] = "I";
                        loDetails.Add("PTRFINANCEITEM", itemDetilList);
                    }
                    jurnal.Add(loDetails);
                }
                #endregion Jurnal i

                IEnumerable<Dictionary<string, object>> ResultOpen = new List<Dictionary<string, object>>();

                StringBuilder lsb_QueryOpen = new StringBuilder();
                DataConfigSection DBConfigOpen = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // Sets the period's PTRACCCONTROL row for this company, year and period to status
                // 'O' before saving. It runs over its own DbAccess connection, so it is not part
                // of any transaction on Database, and the steps below reset it to 'C' on both the
                // success and the failure path.
                string ls_QueryOpen = string.Format("  UPDATE PTRACCCONTROL  SET [Status] = 'O'  WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' ", EscapeSql(CompanyID), EscapeSql(FiscalYear), EscapeSql(FiscalPeriod));
                DbParameter[] larrArgParamOpen = new DbParameter[] { };
                DbParameter[] larrOutParamOpen = new DbParameter[] { };

                DbAccess LoDbAccessOpen = new DbAccess(DBConfigOpen.DatabaseType,
                                                       DBConfigOpen.Server,
                                                       DBConfigOpen.Database,
                                                       DBConfigOpen.User,
                                                       DBConfigOpen.Password);

                lsb_QueryOpen.Append(ls_QueryOpen);

                // The same UPDATE runs twice, through ExecuteNonQuery and then
                // ExecuteToDictionary. Both write 'O', so the second call changes no values.
                // Either call can report errors in lr_err.
                LoDbAccessOpen.ExecuteNonQuery(larrArgParamOpen, ref larrOutParamOpen, true, lsb_QueryOpen.ToString(), ref lr_err);
                ResultOpen = LoDbAccessOpen.ExecuteToDictionary(larrArgParamOpen, ref larrOutParamOpen, lsb_QueryOpen.ToString(), ref lr_err);

                // Error text from opening the period stops the method before anything is saved,
                // and the catch then sets the status back to 'C'.
                if (!string.IsNullOrWhiteSpace(lr_err)) throw new Exception(lr_err);

                #region Execute to Save Document


                // Saves the header template and item entries under module "FIN" and type "GL" with
                // ActionSave.Create. The new document number is returned in ls_SavedDocNo.
                SaveDocument("FIN", "GL"
                    , LoopHeader
                    , jurnal
                    , ActionSave.Create
                    , false
                    , false
                    , Token, ref ls_SavedDocNo, ref lMessage, "WinSvc");
                // SaveDocument reports failure through lMessage.text instead of throwing. Turning
                // it into an exception sends control to the catch, which resets the period status.
                if (!string.IsNullOrWhiteSpace(lMessage.text))
                {
                    throw new Exception(lMessage.text);
                }
                lr_DocNo = ls_SavedDocNo;



                #endregion


                IEnumerable<Dictionary<string, object>> ResultClose = new List<Dictionary<string, object>>();

                StringBuilder lsb_QueryClose = new StringBuilder();
                DataConfigSection DBConfigClose = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // Sets the period status back to 'C' after a successful save, over another
                // separate DbAccess connection.
                string ls_QueryClose = string.Format("  UPDATE PTRACCCONTROL  SET [Status] = 'C'  WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' ", EscapeSql(CompanyID), EscapeSql(FiscalYear), EscapeSql(FiscalPeriod));
                DbParameter[] larrArgParamClose = new DbParameter[] { };
                DbParameter[] larrOutParamClose = new DbParameter[] { };

                DbAccess LoDbAccessClose = new DbAccess(DBConfigClose.DatabaseType,
                                                       DBConfigClose.Server,
                                                       DBConfigClose.Database,
                                                       DBConfigClose.User,
                                                       DBConfigClose.Password);

                lsb_QueryClose.Append(ls_QueryClose);

                LoDbAccessClose.ExecuteNonQuery(larrArgParamClose, ref larrOutParamClose, true, lsb_QueryClose.ToString(), ref lr_err);
                ResultClose = LoDbAccessClose.ExecuteToDictionary(larrArgParamClose, ref larrOutParamClose, lsb_QueryClose.ToString(), ref lr_err);

                // Clears any error text from the close step. Errors from it do not fail the method
                // once the document is saved.
                lr_err = string.Empty;
            }
            catch (Exception error)
            {
                // Keeps the message and rolls back. It then resets the period status to 'C'
                // through Database, and rethrows the original exception.
                lr_success = error.Message;
                ((DatabaseBase)Database).Database.RollBackTransaction();
                Database.GetDataDictionaryByQuery(string.Format("  UPDATE PTRACCCONTROL  SET [Status] = 'C'  WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' ", EscapeSql(CompanyID), EscapeSql(FiscalYear), EscapeSql(FiscalPeriod)), ref lr_err);
                throw;
            }
            return lr_DocNo;
        }

        /// <summary>
        /// Escapes a value for use inside a quoted SQL literal
        /// </summary>
        /// <param name="value">Value</param>
        /// <returns>Escaped value</returns>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so a value stays inside its quoted SQL literal, for
            // example it's becomes it''s. Null passes through as null, and concatenating it into
            // the SQL text gives an empty literal ''.
            return value == null ? null : value.Replace("'", "''");
        }
    }
}

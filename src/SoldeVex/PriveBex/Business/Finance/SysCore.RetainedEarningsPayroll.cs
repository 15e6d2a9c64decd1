/*
 * Builds general-ledger finance documents and hands them to SaveDocument, and changes the status
 * of a mass-posting log header. GenerateJurnalLabaDitahan uses the columns of one existing finance
 * head row and one finance item row as templates. It fills a header plus one journal line per
 * matching general parameter with the given profit amounts. Around the save it sets the
 * PTRACCCONTROL status of the company and fiscal period to 'O' before and 'C' after, and also sets
 * 'C' when anything fails. UpdateHRTOFIN runs a payroll posting procedure and refuses journals
 * whose debit and credit totals differ. It fills existing finance rows with the procedure's lines
 * and reports every problem through its ref message rather than throwing. UpdateHeader sets the
 * Status column of one CFILOMASSPOSTLOGHEADER row found by ID.
 */
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Configuration;
using System.IO;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Creates the opening retained-earnings journal for a company and fiscal period. Each
        /// parameter row read below becomes one journal line: Value1 is its GL account and Value2
        /// picks the debit or credit side. AmountProfit fills the transaction-currency amounts and
        /// AmoutProfitComp fills the company-currency amounts. The returned result is never
        /// assigned in the shown code. Failures reach the caller as the exception rethrown from the
        /// catch block, after the status has been put back to 'C'.
        /// </summary>
        public string GenerateJurnalLabaDitahan(string FiscalYear, string FiscalPeriod
                , string CompanyID, string CostCenter, string BusinessUnit, string Currency, string CompCurrency, decimal AmountProfit, decimal AmoutProfitComp, string Token)
        {
            // Get user
            UserData user = UserData.GetByToken(Token);
            string errMsg = string.Empty;
            string errMessage = string.Empty;
            string errMessage1 = string.Empty;
            string result = string.Empty;

            // dba serves the parameter and template reads, and the rollback and status restore in
            // the catch block. The two status updates inside the try use their own DbAccess
            // objects built from the configuration section.
            IDatabase dba = DatabaseFactory.Create();
            
            try
            {
                //ambil parameter genparam
                var sqlGenParam = string.Format(" SELECT genparam.Value1, genparam.Value2, coa.AccountType, coa.AccountSubTyp, coa.AccountClass "
                                                + " FROM dbo.PCMEPGENPARAM AS genparam LEFT JOIN dbo.PCMFILOCOAGL AS coa ON coa.GlAccount = genparam.Value1 "
                                                + " WHERE Parameter IN ( 'AUTOJURNALENDYEARLABADITAHAN', 'AUTOJURNALENDYEARLABABERJALAN' ) ");
                // Yields one row per matching parameter, so when both parameters exist the journal
                // gets two lines. The LEFT JOIN keeps a parameter even when its Value1 has no
                // chart-of-accounts row.
                var dataGenParam = dba.GetDataDictionaryByQuery(sqlGenParam, ref errMsg).ToList();

                //generate doc header
                SolreraMessage messageHeaderDoc = new SolreraMessage();

                string DocNoHeaderSave = string.Empty;

                //declare head doc
                var sqlH = string.Format("SELECT TOP(1) * FROM dbo.PTRFINANCEHEAD");
                
                // TOP(1) without ORDER BY returns any one existing header row. Only its column
                // names matter, because the loop below assigns a new value to every column. If the
                // table is empty, dataH has no rows and SaveDocument receives an empty header
                // list.
                var dataH = dba.GetDataDictionaryByQuery(sqlH, ref errMsg).ToList();

                //declare item doc
                var sqlI = string.Format("SELECT TOP(1) * FROM dbo.PTRFINANCEITEM");

                // As with the header, only this row's key set is used, and it shapes every journal
                // line. Because at most one row comes back, each per-parameter dictionary gets the
                // "PTRFINANCEITEM" key at most once. A second template row would make Add throw a
                // duplicate-key exception.
                var dataI = dba.GetDataDictionaryByQuery(sqlI, ref errMsg).ToList();

                foreach (var headerOfData in dataH)
                {
                    //inisiate column

                    var l = headerOfData.Keys.ToList();

                    // The keys are copied to a list first, so the loop can assign into the same
                    // dictionary whose columns it is walking.
                    foreach (var a in l)
                    {
                        if (a == "DocType")
                        {
                            headerOfData[a] = "GL";
                        }
                        else if (a == "DocDate")
                        {
                            // DocDate is today in DateConverter's eight-character form.
                            // PostingDate below is built from the fiscal inputs instead of the
                            // clock.
                            headerOfData[a] = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                        }
                        else if (a == "DocStatus")
                        {
                            headerOfData[a] = "9";
                        }
                        else if (a == "Description")
                        {
                            headerOfData[a] = "Auto Jurnal Laba Ditahan Awal Tahun";
                        }
                        else if (a == "FiscalYear")
                        {
                            headerOfData[a] = FiscalYear;
                        }
                        else if (a == "FiscalPeriod")
                        {
                            headerOfData[a] = FiscalPeriod;
                        }
                        else if (a == "FiscalPeriodYear")
                        {
                            // The value is the period, a dash, then the year, so period "03" of
                            // year Y gives "03-Y".
                            headerOfData[a] = FiscalPeriod + "-" + FiscalYear;
                        }
                        else if (a == "CompanyID")
                        {
                            headerOfData[a] = CompanyID;
                        }
                        else if (a == "PostingDate")
                        {
                            // Concatenates year, period and "01". A four-digit year and a
                            // two-digit period give an eight-character yyyyMMdd-style value on the
                            // first day of the period, while a one-digit period gives only seven
                            // characters.
                            headerOfData[a] = FiscalYear + FiscalPeriod + "01";
                        }
                        else if (a == "Curency")
                        {
                            // The match uses the spelling "Curency". A header column spelled
                            // "Currency" would fall to the final else branch and become null.
                            headerOfData[a] = Currency;
                        }
                        else if (a == "CreateBy")
                        {
                            headerOfData[a] = user.UserName;
                        }
                        else if (a == "CreateDate")
                        {
                            headerOfData[a] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                        else if (a == "ChangeBy")
                        {
                            headerOfData[a] = user.UserName;
                        }
                        else if (a == "ChangeDate")
                        {
                            headerOfData[a] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        }
                        else if (a == "ProcessID" || a == "IntDocRef" || a == "DocTypeRef" || a == "TransTypeRef")
                        {
                            // These four columns become empty strings, while every column not
                            // named in this chain, DocNo included, becomes null.
                            headerOfData[a] = "";
                        }
                        else
                        {
                            headerOfData[a] = null;
                        }
                    }
                }

                //generate doc item

                List<Dictionary<string, object>> ListArrayDocItem = new List<Dictionary<string, object>>();

                // Each iteration yields one dictionary that maps "PTRFINANCEITEM" to a line's
                // column values. SaveDocument receives the item list in this shape.
                foreach (var genParamDatas in dataGenParam)
                {
                    Dictionary<string, object> ListAndNameOfTheTableItem = new Dictionary<string, object>();

                    // "D" puts the amounts in the debit columns and "C" in the credit columns. Any
                    // other value leaves both sides at 0.
                    var dkType = genParamDatas["Value2"].ToString();

                    var gl = genParamDatas["Value1"].ToString();

                    var accClass = genParamDatas["AccountClass"].ToString();

                    foreach (var itemOfData in dataI)
                    {
                        //inisiate column
                        Dictionary<string, object> TemporaryArrayForItem = new Dictionary<string, object>();

                        // Unlike the header, values go into a fresh dictionary, so the template
                        // row itself keeps its original values.
                        var l = itemOfData.Keys.ToList();

                        foreach (var a in l)
                        {
                            if (a == "DocItemID" || a == "DocNo")
                            {
                                TemporaryArrayForItem[a] = "";
                            }
                            else if (a == "FiscalYear")
                            {
                                TemporaryArrayForItem[a] = FiscalYear;
                            }
                            else if (a == "FiscalPeriod")
                            {
                                TemporaryArrayForItem[a] = FiscalPeriod;
                            }
                            else if (a == "CompanyID")
                            {
                                TemporaryArrayForItem[a] = CompanyID;
                            }
                            else if (a == "DKFlag")
                            {
                                TemporaryArrayForItem[a] = dkType;
                            }

                            else if (a == "Currency")
                            {
                                TemporaryArrayForItem[a] = Currency;
                            }
                            else if (a == "CompanyCurrency")
                            {
                                TemporaryArrayForItem[a] = CompCurrency;
                            }
                            else if (a == "AccountGroup")
                            {
                                TemporaryArrayForItem[a] = accClass;
                            }
                            else if (a == "GLAccountID")
                            {
                                TemporaryArrayForItem[a] = gl;
                            }
                            else if (a == "AmountDebet")
                            {
                                // Example: with Value2 "D" and AmountProfit 1500, AmountDebet is
                                // 1500 and AmountCredit is 0. A row flagged "C" gets AmountCredit
                                // 1500 and AmountDebet 0. The two lines therefore balance only
                                // when one parameter is "D" and the other "C".
                                if (dkType == "D")
                                {
                                    TemporaryArrayForItem[a] = AmountProfit;
                                }
                                else
                                {
                                    TemporaryArrayForItem[a] = 0;
                                }

                            }
                            else if (a == "AmountCredit")
                            {
                                if (dkType == "C")
                                {
                                    TemporaryArrayForItem[a] = AmountProfit;
                                }
                                else
                                {
                                    TemporaryArrayForItem[a] = 0;
                                }
                            }
                            else if (a == "AmountDebetCompCurr")
                            {
                                // The company-currency columns follow the same flag but take
                                // AmoutProfitComp, so they can differ from the transaction amounts
                                // when the two currencies differ.
                                if (dkType == "D")
                                {
                                    TemporaryArrayForItem[a] = AmoutProfitComp;
                                }
                                else
                                {
                                    TemporaryArrayForItem[a] = 0;
                                }

                            }
                            else if (a == "AmountCreditCompCurr")
                            {
                                if (dkType == "C")
                                {
                                    TemporaryArrayForItem[a] = AmoutProfitComp;
                                }
                                else
                                {
                                    TemporaryArrayForItem[a] = 0;
                                }
                            }
                            else if (a == "ItemStatus")
                            {
                                TemporaryArrayForItem[a] = 2;
                            }
                            else if (a == "CreateDate")
                            {
                                TemporaryArrayForItem[a] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                            else if (a == "ChangeBy")
                            {
                                TemporaryArrayForItem[a] = user.UserName;
                            }
                            else if (a == "ChangeDate")
                            {
                                TemporaryArrayForItem[a] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                            else if (a == "ExchangeRate")
                            {
                                TemporaryArrayForItem[a] = 0;
                            }

                            else
                            {
                                TemporaryArrayForItem[a] = null;
                            }
                        }

                        // Added after the column loop, so the key exists whatever the template
                        // holds, and it overrides a template column of the same name.
                        TemporaryArrayForItem["FlagCrud"] = "I";

                        ListAndNameOfTheTableItem.Add("PTRFINANCEITEM", TemporaryArrayForItem);
                    }


                    ListArrayDocItem.Add(ListAndNameOfTheTableItem);
                }
                IEnumerable<Dictionary<string, object>> myNewResults = new List<Dictionary<string, object>>();
                StringBuilder queryOpen = new StringBuilder();
                // If the "SolreraDataAccess" section is missing, the as-cast yields null and
                // building DbAccess throws, which the catch block then handles.
                DataConfigSection sectionNew = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;

                // Sets the period status to 'O' before the journal is saved. The success path sets
                // 'C' again afterwards, and so does the catch block.
                string sqlUpdateAccControlw = string.Format("  UPDATE PTRACCCONTROL "
                                        + " SET [Status] = 'O' "
                                        + " WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' "
                                        , EscapeSql(CompanyID)
                                        , EscapeSql(FiscalYear)
                                        , EscapeSql(FiscalPeriod));

                DbParameter[] paramsw = new DbParameter[] { };
                DbParameter[] resultParamsw = new DbParameter[] { };
                DbAccess dbAccess = new DbAccess(sectionNew.DatabaseType, sectionNew.Server, sectionNew.Database, sectionNew.User, sectionNew.Password);
                queryOpen.Append(sqlUpdateAccControlw);
                dbAccess.ExecuteNonQuery(paramsw, ref resultParamsw, true, queryOpen.ToString(), ref errMessage);

                myNewResults = dbAccess.ExecuteToDictionary(paramsw, ref resultParamsw, queryOpen.ToString(), ref errMessage);

                // A non-empty errMessage from the DbAccess calls stops the method before the
                // journal is saved. The catch block then restores 'C' and rethrows.
                if (!string.IsNullOrWhiteSpace(errMessage)) throw new Exception(errMessage);
                
                // Save data
                SaveDocument("FIN", "GL", dataH, ListArrayDocItem, ActionSave.Create, false, false, Token, ref DocNoHeaderSave, ref messageHeaderDoc, "WinSvc");
                // A non-empty messageHeaderDoc.text is turned into an exception, so a failed save
                // goes through the same rollback and status restore as any other error.
                if (!string.IsNullOrWhiteSpace(messageHeaderDoc.text))
                {
                    throw new Exception(messageHeaderDoc.text);
                }

                IEnumerable<Dictionary<string, object>> myNewResultsC = new List<Dictionary<string, object>>();
                StringBuilder queryClose = new StringBuilder();
                DataConfigSection section = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;

                // Puts the period back to 'C' once the journal has been saved.
                string sqlUpdateAccControlc = string.Format("  UPDATE PTRACCCONTROL "
                                        + " SET [Status] = 'C' "
                                        + " WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' "
                                        , EscapeSql(CompanyID)
                                        , EscapeSql(FiscalYear)
                                        , EscapeSql(FiscalPeriod));

                DbParameter[] paramsc = new DbParameter[] { };
                DbParameter[] resultParamsc = new DbParameter[] { };
                DbAccess dbAccessc = new DbAccess(section.DatabaseType, section.Server, section.Database, section.User, section.Password);
                queryClose.Append(sqlUpdateAccControlc);
                dbAccessc.ExecuteNonQuery(paramsc, ref resultParamsc, true, queryClose.ToString(), ref errMessage);

                myNewResultsC = dbAccessc.ExecuteToDictionary(paramsc, ref resultParamsc, queryClose.ToString(), ref errMessage);

                errMessage = string.Empty;

            }
            catch (Exception ex)
            {
                // On any failure the method keeps the message, rolls back the transaction on dba's
                // database and sets the status back to 'C' through dba. It then rethrows with
                // throw;, which preserves the original exception and its stack trace.
                errMessage1 = ex.Message;
                (dba as DatabaseBase).Database.RollBackTransaction();
                dba.GetDataDictionaryByQuery(string.Format("  UPDATE PTRACCCONTROL  SET [Status] = 'C'  WHERE CompanyID = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}' ", EscapeSql(CompanyID), EscapeSql(FiscalYear), EscapeSql(FiscalPeriod)), ref errMsg);
                throw;
            }
            return result;
        }


        /// <summary>
        /// Posts one payroll run to finance as a GL document. Each row from PRPTPYPOSTTOGLTOFINANCE
        /// supplies one line through its gl_account, currency, D and C values. The first row also
        /// supplies currency, FiscalPeriodYear, SumDebet and SumCredit for the header. On success
        /// errorMessage is not touched. It is set to message "000005" with detail text when the
        /// totals are unbalanced, the save fails or an exception occurs, and no exception leaves
        /// the method.
        /// </summary>
        public void UpdateHRTOFIN(string CompanyID, string PayGroup, string EmployeeArea, string CostCenter, string EmployeeID
            , string RunPeriod, string MenuID, string UserID, string Token, string PostingDate, ref SolreraMessage errorMessage)
        {
            UserData user = UserData.GetByToken(Token);

            string errMsg = string.Empty;
            string errMessage = string.Empty;

            IDatabase dba = DatabaseFactory.Create();

            IEnumerable<Dictionary<string, object>> results = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> ResultBook = new List<Dictionary<string, object>>();

            SolreraMessage messageHeaderDoc = new SolreraMessage();

            string DocNoHeaderSave = string.Empty;

            try
            {
                //execute procedure save sp to gl
                var sqlProposeJournal = string.Format(
                    "EXECUTE PRPTPYPOSTTOGLTOFINANCE '" + EscapeSql(CompanyID) + "', '" + EscapeSql(PayGroup) + "', '" + EscapeSql(EmployeeArea) + "', '" + EscapeSql(CostCenter)
                    + "', '" + EscapeSql(EmployeeID) + "', '" + EscapeSql(RunPeriod) + "', '"
                    + EscapeSql(MenuID) + "', '" + EscapeSql(UserID) + "', '0', '" + EscapeSql(PostingDate) + "' "
                    );

                // The procedure call is plain text in which each argument passes through EscapeSql
                // inside single quotes. The ninth argument is the literal '0', and PostingDate is
                // the tenth.
                DataConfigSection sectionProposeJournal = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                DbParameter[] paramsProposeJournal = new DbParameter[] { };
                DbParameter[] resultParamsProposeJournal = new DbParameter[] { };
                DbAccess dbAccessProposeJournal = new DbAccess(sectionProposeJournal.DatabaseType, sectionProposeJournal.Server, sectionProposeJournal.Database, sectionProposeJournal.User, sectionProposeJournal.Password);
                StringBuilder strErrorProposeJournal = new StringBuilder();
                strErrorProposeJournal.Append(sqlProposeJournal);
                results = dbAccessProposeJournal.ExecuteToDictionary(paramsProposeJournal, ref resultParamsProposeJournal, strErrorProposeJournal.ToString(), ref errMsg);
                ResultBook.AddRange(results);

                // Header values come from the first result row. When the procedure returns no
                // rows, FirstOrDefault gives null and the indexer throws, and the catch block
                // turns that into errorMessage.
                var Currency = ResultBook.FirstOrDefault()["currency"].ToString();
                var FiscalPeriodYear = ResultBook.FirstOrDefault()["FiscalPeriodYear"].ToString();
                var D = new decimal(0);
                var C = new decimal(0);

                // Each D and C is converted from its string form and summed over all rows.
                // Example: rows (D 100, C 0) and (D 0, C 100) give D = 100 and C = 100, which
                // passes the check below.
                foreach (var result in results)
                {
                    D = D + Convert.ToDecimal(result["D"].ToString());
                    C = C + Convert.ToDecimal(result["C"].ToString());
                }

                // The totals are compared by their string forms. On a mismatch the method returns
                // before any finance table is read or anything is saved.
                if (D.ToString() != C.ToString())
                {
                    errorMessage = SoldeVex.PriveBex.Core.Application.Message.GetMessage.GetMessageWithParam("000005", user.LangId, "Debet Amount & Credit Amount is not balance");
                    return;
                }

                //get docHeader

                //declare doc 
                var whereHead = new List<WhereClause>();
                // With an empty where list the whole head table is read. The first row's DocNo
                // then selects an existing document whose header rows become the template below.
                // An empty table makes the indexer throw, and the catch block handles it.
                var financeHeads = dba.GetData("PTRFINANCEHEAD", whereHead);
                var DocNoHeaders = financeHeads.FirstOrDefault()["DocNo"].ToString();

                whereHead.Clear();

                whereHead.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = DocNoHeaders });

                // These rows are the template. The loop below overwrites every column value in
                // them, and the same rows are then passed to SaveDocument as the new header.
                var headerRows = dba.GetData("PTRFINANCEHEAD", whereHead);

                var wherePayGroup = new List<WhereClause>();

                wherePayGroup.Add(new WhereClause() { FieldName = "PayrollGroup", Operator = WhereClauseOperator.Equal, TargetValue = PayGroup });

                // Only PayrollGroupDescription is used, and only by the two description formats
                // that name PayGroup. If no group row matches, only those formats throw.
                var payGroup = dba.GetData("PHRPYPGRUP", wherePayGroup);

                var whereDescription = new List<WhereClause>();
                whereDescription.Add(new WhereClause() { FieldName = "Parameter", Operator = WhereClauseOperator.Equal, TargetValue = "PYTOFINANCEDESC" });

                var genParamDescDatas = dba.GetData("PCMEPGENPARAM", whereDescription);
                string DescValue = string.Empty;

                // Value2 of PYTOFINANCEDESC picks the format. Example: Value1 "Salary", Value2
                // "PayGroup+Period", group description "Monthly" and FiscalPeriodYear "F" give
                // "Salary Monthly F". Any unlisted Value2 gives Value1 alone.
                if (genParamDescDatas.FirstOrDefault()["Value2"].ToString() == "Period")
                {
                    DescValue = genParamDescDatas.FirstOrDefault()["Value1"].ToString() + " " + FiscalPeriodYear.ToString();
                }
                else if (genParamDescDatas.FirstOrDefault()["Value2"].ToString() == "PayGroup+Period")
                {
                    DescValue = genParamDescDatas.FirstOrDefault()["Value1"].ToString() + " " + payGroup.FirstOrDefault()["PayrollGroupDescription"].ToString() + " " +
                        FiscalPeriodYear.ToString();
                }
                else if (genParamDescDatas.FirstOrDefault()["Value2"].ToString() == "PayGroup")
                {
                    DescValue = genParamDescDatas.FirstOrDefault()["Value1"].ToString() + " " + payGroup.FirstOrDefault()["PayrollGroupDescription"].ToString();
                }
                else
                {
                    DescValue = genParamDescDatas.FirstOrDefault()["Value1"].ToString();
                }

                var whereDocStatus = new List<WhereClause>();
                whereDocStatus.Add(new WhereClause() { FieldName = "Parameter", Operator = WhereClauseOperator.Equal, TargetValue = "PYTOFINANCEDOCSTATUS" });

                var docStatusParam = dba.GetData("PCMEPGENPARAM", whereDocStatus);

                foreach (var headerOfData in headerRows)
                {
                    //inisiate column

                    var l = headerOfData.Keys.ToList();

                    foreach (var a in l)
                    {
                        if (a == "DocType")
                        {
                            headerOfData[a] = "GL";
                        }
                        else if (a == "DocStatus")
                        {
                            // DocStatus comes from Value1 of the PYTOFINANCEDOCSTATUS parameter.
                            // If that parameter is absent, FirstOrDefault is null and this line
                            // throws.
                            headerOfData[a] = docStatusParam.FirstOrDefault()["Value1"].ToString();
                        }
                        else if (a == "CompanyID")
                        {
                            headerOfData[a] = CompanyID;
                        }
                        else if (a == "Description")
                        {
                            headerOfData[a] = DescValue.ToString();
                        }
                        else if (a == "FiscalYear")
                        {
                            // RunPeriod is read as YYYYPP: "203004" gives year "2030" here and
                            // period "04" below. A RunPeriod shorter than six characters makes
                            // Substring throw, which ends in the catch block.
                            headerOfData[a] = RunPeriod.Substring(0, 4).ToString();
                        }
                        else if (a == "FiscalPeriod")
                        {
                            headerOfData[a] = RunPeriod.Substring(4, 2).ToString();
                        }
                        else if (a == "FiscalPeriodYear")
                        {
                            headerOfData[a] = FiscalPeriodYear.ToString();
                        }
                        else if (a == "DocDate")
                        {
                            headerOfData[a] = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
                        }
                        else if (a == "Curency")
                        {
                            headerOfData[a] = Currency;
                        }
                        else if (a == "PostingDate")
                        {
                            headerOfData[a] = PostingDate.ToString();
                        }
                        else if (a == "TotSalesRef" || a == "TotInvoiceRef" || a == "BalanceRef" || a == "TotAmoPurc")
                        {
                            headerOfData[a] = 0;
                        }
                        else if (a == "TransTypeRef")
                        {
                            headerOfData[a] = "PY";
                        }
                        else if (a == "DocTypeRef")
                        {
                            headerOfData[a] = PayGroup;
                        }
                        else if (a == "TotalDebet")
                        {
                            // The header totals use SumDebet and SumCredit from the first result
                            // row, not the D and C sums checked above.
                            headerOfData[a] = Convert.ToDecimal(ResultBook.FirstOrDefault()["SumDebet"].ToString());
                        }
                        else if (a == "TotalCredit")
                        {
                            headerOfData[a] = Convert.ToDecimal(ResultBook.FirstOrDefault()["SumCredit"].ToString());
                        }
                        else
                        {
                            // Every other column becomes an empty string, DocNo included.
                            // GenerateJurnalLabaDitahan uses null in this case.
                            headerOfData[a] = "";
                        }
                    }
                }
                                
                //generate doc item

                List<Dictionary<string, object>> ListArrayDocItem = new List<Dictionary<string, object>>();

                // hit counts journal rows and becomes DocItemID, so lines are numbered 1, 2, 3 in
                // the order the procedure returned them.
                var hit = 0;
                
                foreach (var journalRow in ResultBook)
                {
                    //ini mau di cari docnunya
                    var whereItem = new List<WhereClause>();
                    var financeItems = dba.GetData("PTRFINANCEITEM", whereItem);
                    var itemDocNo = financeItems.FirstOrDefault()["DocNo"].ToString();

                    whereItem.Add(new WhereClause() { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = itemDocNo });
                    whereItem.Add(new WhereClause() { FieldName = "DocItemID", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    var itemRows = dba.GetData("PTRFINANCEITEM", whereItem);

                    hit = hit + 1;

                    // Unlike GenerateJurnalLabaDitahan, the template row itself is edited in place
                    // and then wrapped under "PTRFINANCEITEM". If several rows matched, each would
                    // carry the same DocItemID.
                    foreach (var item in itemRows)
                    {
                        //inisiate column
                        Dictionary<string, object> TemporaryArrayForItem = new Dictionary<string, object>();

                        var l = item.Keys.ToList();

                        foreach (var a in l)
                        {
                            if (a == "CompanyID")
                            {
                                item[a] = CompanyID;
                            }
                            else if (a == "DocItemID")
                            {
                                item[a] = hit.ToString();
                            }
                            else if (a == "GLAccountID")
                            {
                                item[a] = journalRow["gl_account"].ToString();
                            }
                            else if (a == "Currency")
                            {
                                item[a] = journalRow["currency"].ToString();
                            }
                            else if (a == "FiscalYear")
                            {
                                item[a] = RunPeriod.Substring(0, 4).ToString();
                            }
                            else if (a == "FiscalPeriod")
                            {
                                item[a] = RunPeriod.Substring(4, 2).ToString();
                            }
                            else if (a == "AmountDebet")
                            {
                                item[a] = Convert.ToDecimal(journalRow["D"].ToString());
                            }
                            else if (a == "AmountCredit")
                            {
                                item[a] = Convert.ToDecimal(journalRow["C"].ToString());
                            }
                            else if (a == "AmountDebetCompCurr")
                            {
                                // The company-currency amounts repeat the transaction amounts D
                                // and C, and ExchangeRate is set to 0.
                                item[a] = Convert.ToDecimal(journalRow["D"].ToString());
                            }
                            else if (a == "AmountCreditCompCurr")
                            {
                                item[a] = Convert.ToDecimal(journalRow["C"].ToString());
                            }
                            else if (a == "ExchangeRate")
                            {
                                item[a] = 0;
                            }
                            else
                            {
                                item[a] = "";
                            }
                        }

                        item["FlagCrud"] = "I";
                        
                        TemporaryArrayForItem.Add("PTRFINANCEITEM", item);

                        ListArrayDocItem.Add(TemporaryArrayForItem);
                    }
                }
                // Saves the rebuilt header rows with every wrapped line in a single SaveDocument
                // call.
                SaveDocument("FIN", "GL", headerRows, ListArrayDocItem, ActionSave.Create, false, false, Token, ref DocNoHeaderSave, ref messageHeaderDoc, "WinSvc");

                if (!string.IsNullOrWhiteSpace(messageHeaderDoc.text))
                {
                    // Only a fixed text is reported here; the detail in messageHeaderDoc.text is
                    // not copied into errorMessage.
                    errorMessage = SoldeVex.PriveBex.Core.Application.Message.GetMessage.GetMessageWithParam("000005", user.LangId, "Save document finance failed");
                }
            }
            catch (Exception ex)
            {
                // The exception text is wrapped as message "000005" in the user's language and the
                // transaction on dba's database is rolled back. Nothing is rethrown, so callers
                // must inspect errorMessage.
                errMessage = ex.Message;

                errorMessage = SoldeVex.PriveBex.Core.Application.Message.GetMessage.GetMessageWithParam("000005", user.LangId, errMessage);

                (dba as DatabaseBase).Database.RollBackTransaction();
            }
        }

        /// <summary>
        /// Sets Status on the CFILOMASSPOSTLOGHEADER row whose ID equals Id and saves that single
        /// row as an update. Message.type is set to NoMessage first, so a successful call ends with
        /// no message type. If no row matches, resultDoc is null and the assignment at 623 throws,
        /// so Message becomes an Error.
        /// </summary>
        public void UpdateHeader(int Id, string Status, ref SolreraMessage Message)
        {
            try
            {
                List<Dictionary<string, object>> resultModel = new List<Dictionary<string, object>>();

                List<WhereClause> whereClauses = new List<WhereClause>();
                string tableNameHeader = "CFILOMASSPOSTLOGHEADER";

                Message.type = MessageType.NoMessage;
                SolreraDataTable table = new SolreraDataTable(db, tableNameHeader);
                whereClauses.Add(new WhereClause() { FieldName = "ID", Operator = WhereClauseOperator.Equal, TargetValue = Id });
                IEnumerable<Dictionary<string, object>> getResultDoc = db.GetData(tableNameHeader, whereClauses);
                Dictionary<string, object> resultDoc = getResultDoc.FirstOrDefault();

                resultDoc["Status"] = Status;
                resultModel.Add(resultDoc);

                //Membuat field structure untuk nantinya di save di database
                table.FieldStructure = db.GetTableStructure(tableNameHeader).ToList();

                //Inisialisasi data
                if (table.DeleteDataRows != null)
                {
                    // Clearing the pending delete, update and insert lists leaves no other rows
                    // next to the single updated row when Save runs.
                    table.DeleteDataRows.Clear();
                }
                if (table.UpdateDataRows != null)
                {
                    table.UpdateDataRows.Clear();
                }
                if (table.NewDataRows != null)
                {
                    table.NewDataRows.Clear();
                }

                //Sesuaikan table input dengan table structure
                table.UpdateDataRows = resultModel;

                //Save data ke database
                table.Save();
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                // Reports the deepest message up to two levels down. If ex has an inner exception
                // A and A has an inner exception B, the text is B's message. With only A it is A's
                // message, and otherwise it is ex's own message.
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }
    }
}

/*
 * Records process-run steps and creates AR and GL finance documents from a GICU source document.
 * SqlParam builds every query parameter in the class. SaveTableProcess adds one row to
 * PCMBSPROCRUNDETAIL and then raises the ProcessID counter in PCMBSENTERPRISENUMBERDOC. GenerateAR
 * and GenerateGL follow the same steps inside one transaction: take the next number from the
 * PTRFINANCEHEAD counter row and write it back, insert a PTRFINANCEHEAD header, then insert one
 * PTRFINANCEITEM row per matching PCMFILOGENERATEFINDOC mapping row. Both generators read and
 * advance the same counter row, so AR and GL documents share one number sequence.
 */
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// A null value is bound as an empty string, so a null argument such as CustomerID is
        /// stored as '' rather than reaching the database as a null parameter.
        /// </summary>
        private static DbParameter SqlParam(string name, object value)
        {
            return new DbParameter(name, value ?? string.Empty);
        }

        /// <summary>
        /// The row insert goes through the IDatabase from DatabaseFactory. The counter update goes
        /// through a separate DbAccess built from the SolreraDataAccess configuration section. Any
        /// exception is caught, its message is kept in a local, and the IDatabase is rolled back;
        /// the exception is not rethrown, so the caller always returns normally.
        /// </summary>
        public void SaveTableProcess(string TransType, string DocType, string DocNo, string ProcessIDNew, string SeqNew, string Token)
        {
            // The user resolved from the token supplies the name written into both CreateBY and
            // ChangeBy.
            UserData userData = UserData.GetByToken(Token);
            //Ini Untuk Tapping BSProcess
            string cekErr = string.Empty;
            // Receives the caught exception's message and is never read after that.
            string msgErr = string.Empty;
            IDatabase _database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            try
            {
                StringBuilder myQueryNew = new StringBuilder();
                DataConfigSection section = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                // The counter update binds only the new process ID, which it uses both for the
                // comparison and as the value assigned.
                DbParameter[] dbParamsRunNew = new DbParameter[]
                                    {
                                            SqlParam("@ProcessID", ProcessIDNew)
                                    };
                // An empty output-parameter array, passed by reference to both DbAccess calls.
                DbParameter[] paramsRunNew = new DbParameter[0];

                // If the configuration section is missing or has another type, the as-cast above
                // yields null and reading its properties here throws, which sends control to the
                // catch block.
                DbAccess accessRunNew = new DbAccess(section.DatabaseType, section.Server, section.Database, section.User, section.Password);
                // ProcessStatus is always written from this empty string.
                string status = string.Empty;

                // The table wrapper is given the column structure read from the database before
                // any rows are attached.
                SolreraDataTable dtRunDetail = new SolreraDataTable(_database, "PCMBSPROCRUNDETAIL");
                dtRunDetail.FieldStructure = _database.GetTableStructure("PCMBSPROCRUNDETAIL").ToList();

                // A single new row is built as a column-name-to-value dictionary and wrapped in a
                // one-item list.
                var dataNew = new List<Dictionary<string, object>>();
                var dataDic = new Dictionary<string, object>();
                dataDic.Add("ProcessID", ProcessIDNew);
                dataDic.Add("Sequence", SeqNew);
                // TransType is stored under the key TrasanctionType.
                dataDic.Add("TrasanctionType", TransType);
                dataDic.Add("DocumentType", DocType);
                dataDic.Add("DocumentID", DocNo);
                dataDic.Add("CreateBY", userData.UserName);
                // The create and change timestamps both come from the DB14 formatter applied to
                // the current local time.
                dataDic.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                dataDic.Add("ChangeBy", userData.UserName);
                dataDic.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                dataDic.Add("ProcessStatus", status);
                dataNew.Add(dataDic);
                // Clearing pending deletions leaves the single new row as the only change
                // SaveNonCommit applies.
                if (dtRunDetail.DeleteDataRows != null) { dtRunDetail.DeleteDataRows.Clear(); }
                dtRunDetail.NewDataRows = dataNew;

                // The row is saved before the counter update, so if the save throws, the counter
                // is not touched.
                dtRunDetail.SaveNonCommit(Token);

                // The counter only moves forward. Both sides are converted to DECIMAL(18,0), so
                // the comparison is numeric, not textual. For example, CurrentID '9' and
                // @ProcessID '10' compare as 9 < 10 and the row updates, whereas text order would
                // put '9' after '10'. If the process ID is not larger, nothing changes. A
                // non-numeric value makes the conversion fail with a database error.
                string updQ = "UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = @ProcessID WHERE TableName = 'PCMBSPROCRUNDETAIL' AND FieldName = 'ProcessID' " +
                              "AND CONVERT(DECIMAL(18,0),CurrentID) < CONVERT(DECIMAL(18,0),@ProcessID) ";

                myQueryNew.Append(updQ);
                // Runs the counter UPDATE on the separate DbAccess connection.
                accessRunNew.ExecuteNonQuery(dbParamsRunNew, ref paramsRunNew, true, myQueryNew.ToString(), ref cekErr);
                // The same statement text and parameters are run again through
                // ExecuteToDictionary, and the rows it returns are kept in result.
                result = accessRunNew.ExecuteToDictionary(dbParamsRunNew, ref paramsRunNew, myQueryNew.ToString(), ref cekErr);
            }
            catch (Exception ex)
            {
                // The exception is swallowed after the rollback; its message survives only in
                // msgErr.
                msgErr = ex.Message;
                ((DatabaseBase)_database).Database.RollBackTransaction();
            }
        }

        /// <summary>
        /// Creates one AR finance document inside a single ReadCommitted transaction. It takes and
        /// stores the next PTRFINANCEHEAD number, inserts the header, then inserts one item per
        /// AR/GICU mapping row, with every item amount taken from ar. A failure rolls back all of
        /// these steps and rethrows. The transaction is closed in finally either way.
        /// </summary>
        public void GenerateAR(string TransType, string DocType, string GICUID, string ProcessID, string CompanyID, string BusinessUnit, string CustomerID, string DocDate, string GICUDescription, string Currency, decimal pajak, decimal ar, decimal income, decimal map, string DocItemRef, string Token)
        {
            UserData userData = UserData.GetByToken(Token);
            string msgErr = string.Empty;
            IDatabase _database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> resultRows = new List<Dictionary<string, object>>();
            try
            {
                ((DatabaseBase)_database).Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                string nol = "";
                string newSeq = "";
                string currSeq = "";
                string fieldName = string.Empty;
                // The clause list is reused for the mapping lookup after being cleared.
                List<WhereClause> clauses = new List<WhereClause>();
                clauses.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "PTRFINANCEHEAD" });
                // Only the first counter row for PTRFINANCEHEAD is used. If there is none, currSeq
                // and fieldName stay empty.
                Dictionary<string, object> seqGet = _database.GetData("PCMBSENTERPRISENUMBERDOC", clauses).FirstOrDefault();
                if (seqGet != null)
                {
                    currSeq = seqGet["CurrentID"].ToString();
                    fieldName = seqGet["FieldName"].ToString();
                }

                // With no counter row or an empty FieldName, numbering and the counter update are
                // skipped. newSeq then stays "", and the header and items are inserted with an
                // empty DocNo.
                if (!string.IsNullOrEmpty(fieldName))
                {
                    // Builds a string of zeros as long as the current number; it serves as the
                    // padding template that keeps the width fixed.
                    for (int i = 0; i < currSeq.Length; i++)
                    {
                        nol += "0";
                    }

                    // Example: currSeq "000123" gives nol "000000" and newSeq "124", and the next
                    // line makes it "000124". long.Parse throws if CurrentID is empty or not
                    // numeric.
                    newSeq = (long.Parse(currSeq) + 1).ToString();
                    // If the increment adds a digit, for example "999" to "1000", the length
                    // argument becomes 3 - 4 = -1. Substring then throws
                    // ArgumentOutOfRangeException, the transaction rolls back, and the exception
                    // reaches the caller.
                    newSeq = nol.Substring(0, nol.Length - newSeq.Length) + newSeq;
                    StringBuilder myQueryNew = new StringBuilder();
                    // The format arguments are parameter names, not values, so the values still
                    // travel as parameters. The WHERE clause matches on TableName alone, so every
                    // counter row for PTRFINANCEHEAD receives the new number.
                    string updQEnum = string.Format("UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = {0} , ChangeBy = {1} , ChangeDate = {2} WHERE TableName = {3} ",
                                        "@CurrentID", "@UserName", "@ChangeDate", "@TableName");

                    DbParameter[] dbParamsQueryEnum = new DbParameter[]
                                        {
                                                SqlParam("@CurrentID", newSeq),
                                                SqlParam("@UserName", userData.UserName),
                                                SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                SqlParam("@TableName", "PTRFINANCEHEAD")
                                        };

                    myQueryNew.Append(updQEnum);

                    // The counter is written before the header insert and in the same transaction,
                    // so a failed insert also undoes the increment.
                    result = ((DatabaseBase)_database).Database.ExecuteQuery(myQueryNew.ToString(), dbParamsQueryEnum);
                    resultRows.AddRange(result);
                }

                StringBuilder myQuery = new StringBuilder();
                // GICUID is bound once and fills both IntDocRef and DocIDRef. DocDate fills
                // DocDate and PostingDate and also supplies the fiscal fields.
                DbParameter[] dbParamsQuery = new DbParameter[]
                                    {
                                            SqlParam("@DocNo", newSeq),
                                            SqlParam("@DocDate", DocDate),
                                            SqlParam("@Description", GICUDescription),
                                            SqlParam("@CompanyID", CompanyID),
                                            SqlParam("@GICUID", GICUID),
                                            SqlParam("@BusinessUnit", BusinessUnit),
                                            SqlParam("@Currency", Currency),
                                            SqlParam("@CreateBy", userData.UserName),
                                            SqlParam("@CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                            SqlParam("@ChangeBy", userData.UserName),
                                            SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                            SqlParam("@CustomerID", CustomerID),
                                            SqlParam("@TransType", TransType),
                                            SqlParam("@DocItemRef", DocItemRef),
                                            SqlParam("@ProcessID", ProcessID)
                                    };

                //Mapping Untuk Header
                string queryinGICU = "INSERT INTO [dbo].[PTRFINANCEHEAD] " +
                                     "([DocNo],[DocType],[DocDate],[DocStatus],[Description],[FiscalYear],[FiscalPeriod],[CompanyID] " +
                                     ",[IntDocRef],[BusinessUnit],[PostingDate],[Curency],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] " +
                                     ",[CustomerID],[InvoiceNumber],[FakturNumber],[TransTypeRef],[DocTypeRef],[DocIDRef],[DocItemRef] " +
                                     ",[ProcessID]) " +
                                     "VALUES " +
                                     "(@DocNo ," +
                                     "'AR' , @DocDate , '1' , @Description , " +
                                     "LEFT(@DocDate,4) , SUBSTRING(@DocDate,5,2) , @CompanyID , @GICUID , @BusinessUnit , " +
                                     "@DocDate , @Currency , " +
                                     "@CreateBy , @CreateDate , @ChangeBy , @ChangeDate , " +
                                     "@CustomerID , '' , '' , @TransType , 'GICU' , @GICUID , @DocItemRef , " +
                                     "@ProcessID " +
                                     ")";
                // The header takes FiscalYear from the first four characters of @DocDate and
                // FiscalPeriod from the two characters starting at position 5, so DocDate is
                // expected as compact year-month-day text. DocType is fixed to 'AR', DocStatus to
                // '1' and DocTypeRef to 'GICU'. InvoiceNumber and FakturNumber are left empty.
                myQuery.Append(queryinGICU);
                result = ((DatabaseBase)_database).Database.ExecuteQuery(myQuery.ToString(), dbParamsQuery);
                resultRows.AddRange(result);

                // The AR/GICU mapping rows decide how many items are written and which GL accounts
                // they post to.
                clauses.Clear();
                clauses.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = "AR" });
                clauses.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = "GICU" });
                List<Dictionary<string, object>> FGItemDataMap = _database.GetData("PCMFILOGENERATEFINDOC", clauses).ToList();
                // With no mapping rows, the document commits with a header and no items.
                if (FGItemDataMap.Count() > 0)
                {
                    // Item numbers start at 1 and rise by one per mapping row, in the order
                    // GetData returns the rows.
                    int newDocItemID = 0;
                    foreach (Dictionary<string, object> RowProd in FGItemDataMap)
                    {
                        newDocItemID = newDocItemID + 1;
                        // A non-empty Debit column makes the row a debit line and supplies its GL
                        // account. Otherwise the Credit column supplies the account and the line
                        // is a credit.
                        string GLAcc = string.Empty;
                        string debit = "0";
                        string credit = "0";
                        /*Validate Debit or Credit*/
                        if (RowProd["Debit"].ToString() != "")
                        {
                            GLAcc = RowProd["Debit"].ToString();
                        }
                        else
                        {
                            GLAcc = RowProd["Credit"].ToString();
                        }
                        // The same test decides which side carries ar, and the other side is "0".
                        // For example, ar 1500.50 on a Debit row gives AmountDebet "1500.50" and
                        // AmountCredit "0". The invariant culture keeps '.' as the decimal
                        // separator regardless of the server culture.
                        if (RowProd["Debit"].ToString() != "")
                        {
                            debit = ar.ToString(CultureInfo.InvariantCulture);
                            credit = "0";
                        }
                        else
                        {
                            debit = "0";
                            credit = ar.ToString(CultureInfo.InvariantCulture);
                        }

                        StringBuilder myQueryAR = new StringBuilder();
                        // DKFlag and AccountGroup are copied as text from the mapping row's "D/K"
                        // and "AccountGroup" columns. All items share the header's newSeq as
                        // DocNo.
                        DbParameter[] dbParamsQueryAR = new DbParameter[]
                                            {
                                                    SqlParam("@DocNo", newSeq),
                                                    SqlParam("@DocItemID", newDocItemID),
                                                    SqlParam("@DocDate", DocDate),
                                                    SqlParam("@CompanyID", CompanyID),
                                                    SqlParam("@BusinessUnit", BusinessUnit),
                                                    SqlParam("@DKFlag", RowProd["D/K"].ToString()),
                                                    SqlParam("@AccountGroup", RowProd["AccountGroup"].ToString()),
                                                    SqlParam("@GLAccountID", GLAcc),
                                                    SqlParam("@CreateBy", userData.UserName),
                                                    SqlParam("@CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                    SqlParam("@ChangeBy", userData.UserName),
                                                    SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                    SqlParam("@AmountDebet", debit),
                                                    SqlParam("@AmountCredit", credit)
                                            };

                        // Each item fixes Currency and CompanyCurrency to 'IDR' and ItemStatus to
                        // '0'. It copies the document amounts into the company-currency columns
                        // and leaves DocItemRef, sub-ledger, cost centre and product empty. Fiscal
                        // year and period come from DocDate, as in the header.
                        string queryItemProduct = "INSERT INTO [dbo].[PTRFINANCEITEM] " +
                                                  "([DocNo],[DocItemID],[FiscalYear],[FiscalPeriod],[CompanyID],[DocItemRef],[BusinessUnit] " +
                                                  ",[DKFlag],[AccountGroup],[GLAccountID],[Currency],[SubLedgerType],[SubLedgerID] " +
                                                  ",[CostCenter],[ProductID],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] " +
                                                  ",[AmountDebet],[AmountCredit],[AmountDebetCompCurr],[AmountCreditCompCurr] " +
                                                  ",[CompanyCurrency],[ItemStatus]) " +
                                                  "VALUES " +
                                                  "( " +
                                                  "@DocNo ,@DocItemID ,LEFT(@DocDate,4) , SUBSTRING(@DocDate,5,2) ,@CompanyID ,'' ,@BusinessUnit " +
                                                  ",@DKFlag ,@AccountGroup ,@GLAccountID ,'IDR' ,'' ,'' ,'' ,'' ,@CreateBy ,@CreateDate ,@ChangeBy ,@ChangeDate " +
                                                  ", @AmountDebet, @AmountCredit, @AmountDebet, @AmountCredit ,'IDR' ,'0' )";
                        myQueryAR.Append(queryItemProduct);
                        // Each item insert runs in the open transaction, so a failing item also
                        // discards the header and the counter increment.
                        result = ((DatabaseBase)_database).Database.ExecuteQuery(myQueryAR.ToString(), dbParamsQueryAR);
                        resultRows.AddRange(result);
                    }
                }
                ((DatabaseBase)_database).Database.CommitTransaction();
            }
            catch (Exception ex)
            {
                // The rollback undoes the counter, header and any items already inserted. The bare
                // throw then rethrows with the original stack trace.
                msgErr = ex.Message;
                ((DatabaseBase)_database).Database.RollBackTransaction();
                throw;
            }
            finally
            {
                ((DatabaseBase)_database).Database.CloseTransaction();
            }
        }

        /// <summary>
        /// Follows the same steps as GenerateAR, except that the header DocType and the mapping
        /// lookup use 'GL' and every item amount comes from map. It draws from the same
        /// PTRFINANCEHEAD counter row as GenerateAR.
        /// </summary>
        public void GenerateGL(string TransType, string DocType, string GICUID, string ProcessID, string CompanyID, string BusinessUnit, string CustomerID, string DocDate, string GICUDescription, string Currency, decimal pajak, decimal ar, decimal income, decimal map, string DocItemRef, string Token)
        {
            UserData userData = UserData.GetByToken(Token);
            string msgErr = string.Empty;
            IDatabase _database = DatabaseFactory.Create();
            IEnumerable<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> resultRows = new List<Dictionary<string, object>>();
            try
            {
                ((DatabaseBase)_database).Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                string nol = "";
                string newSeq = "";
                string currSeq = "";
                string fieldName = string.Empty;
                List<WhereClause> clauses = new List<WhereClause>();
                clauses.Add(new WhereClause { FieldName = "TableName", Operator = WhereClauseOperator.Equal, TargetValue = "PTRFINANCEHEAD" });
                // As in GenerateAR, only the first PTRFINANCEHEAD counter row is read. A missing
                // row leaves the document number empty.
                Dictionary<string, object> seqGet = _database.GetData("PCMBSENTERPRISENUMBERDOC", clauses).FirstOrDefault();
                if (seqGet != null)
                {
                    currSeq = seqGet["CurrentID"].ToString();
                    fieldName = seqGet["FieldName"].ToString();
                }

                // Numbering is skipped when FieldName is empty, and the header then gets DocNo "".
                if (!string.IsNullOrEmpty(fieldName))
                {
                    for (int i = 0; i < currSeq.Length; i++)
                    {
                        nol += "0";
                    }

                    // Example: currSeq "0999" gives nol "0000" and newSeq "1000". The prefix is
                    // nol.Substring(0, 0), which is empty, so the result "1000" keeps the width.
                    // From "9999", the five-digit result makes Substring throw and the whole call
                    // rolls back.
                    newSeq = (long.Parse(currSeq) + 1).ToString();
                    newSeq = nol.Substring(0, nol.Length - newSeq.Length) + newSeq;
                    StringBuilder myQueryNew = new StringBuilder();
                    // Updates every counter row whose TableName is PTRFINANCEHEAD, which is the
                    // same row GenerateAR advances.
                    string updQEnum = string.Format("UPDATE PCMBSENTERPRISENUMBERDOC SET CurrentID = {0} , ChangeBy = {1} , ChangeDate = {2} WHERE TableName = {3} ",
                                        "@CurrentID", "@UserName", "@ChangeDate", "@TableName");

                    DbParameter[] dbParamsQueryEnum = new DbParameter[]
                                        {
                                                SqlParam("@CurrentID", newSeq),
                                                SqlParam("@UserName", userData.UserName),
                                                SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                SqlParam("@TableName", "PTRFINANCEHEAD")
                                        };

                    myQueryNew.Append(updQEnum);

                    // The new number is stored before the header insert, so a later failure
                    // restores the old value through the rollback.
                    result = ((DatabaseBase)_database).Database.ExecuteQuery(myQueryNew.ToString(), dbParamsQueryEnum);
                    resultRows.AddRange(result);
                }

                StringBuilder myQuery = new StringBuilder();
                // The header parameters match GenerateAR's, with GICUID again feeding both
                // IntDocRef and DocIDRef.
                DbParameter[] dbParamsQuery = new DbParameter[]
                                    {
                                            SqlParam("@DocNo", newSeq),
                                            SqlParam("@DocDate", DocDate),
                                            SqlParam("@Description", GICUDescription),
                                            SqlParam("@CompanyID", CompanyID),
                                            SqlParam("@GICUID", GICUID),
                                            SqlParam("@BusinessUnit", BusinessUnit),
                                            SqlParam("@Currency", Currency),
                                            SqlParam("@CreateBy", userData.UserName),
                                            SqlParam("@CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                            SqlParam("@ChangeBy", userData.UserName),
                                            SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                            SqlParam("@CustomerID", CustomerID),
                                            SqlParam("@TransType", TransType),
                                            SqlParam("@DocItemRef", DocItemRef),
                                            SqlParam("@ProcessID", ProcessID)
                                    };

                //Mapping Untuk Header
                string queryinGICU = "INSERT INTO [dbo].[PTRFINANCEHEAD] " +
                                     "([DocNo],[DocType],[DocDate],[DocStatus],[Description],[FiscalYear],[FiscalPeriod],[CompanyID] " +
                                     ",[IntDocRef],[BusinessUnit],[PostingDate],[Curency],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] " +
                                     ",[CustomerID],[InvoiceNumber],[FakturNumber],[TransTypeRef],[DocTypeRef],[DocIDRef],[DocItemRef] " +
                                     ",[ProcessID]) " +
                                     "VALUES " +
                                     "(@DocNo ," +
                                     "'GL' , @DocDate , '1' , @Description , " +
                                     "LEFT(@DocDate,4) , SUBSTRING(@DocDate,5,2) , @CompanyID , @GICUID , @BusinessUnit , " +
                                     "@DocDate , @Currency , " +
                                     "@CreateBy , @CreateDate , @ChangeBy , @ChangeDate , " +
                                     "@CustomerID , '' , '' , @TransType , 'GICU' , @GICUID , @DocItemRef , " +
                                     "@ProcessID " +
                                     ")";
                // Same header as the AR path, except DocType is 'GL'; fiscal year and period again
                // come from the leading characters of DocDate.
                myQuery.Append(queryinGICU);
                result = ((DatabaseBase)_database).Database.ExecuteQuery(myQuery.ToString(), dbParamsQuery);
                resultRows.AddRange(result);

                clauses.Clear();
                // Selects the GL/GICU mapping rows, which set how many GL items are written and
                // which accounts they use.
                clauses.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = "GL" });
                clauses.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = "GICU" });
                List<Dictionary<string, object>> FGItemDataMap = _database.GetData("PCMFILOGENERATEFINDOC", clauses).ToList();
                if (FGItemDataMap.Count() > 0)
                {
                    // Item numbering restarts at 1 for each GL document.
                    int newDocItemID = 0;
                    foreach (Dictionary<string, object> RowProd in FGItemDataMap)
                    {
                        newDocItemID = newDocItemID + 1;
                        // A non-empty Debit column supplies the account and makes a debit line.
                        // Otherwise the Credit column supplies the account and the line is a
                        // credit.
                        string GLAcc = string.Empty;
                        string debit = "0";
                        string credit = "0";
                        /*Validate Debit or Credit*/
                        if (RowProd["Debit"].ToString() != "")
                        {
                            GLAcc = RowProd["Debit"].ToString();
                        }
                        else
                        {
                            GLAcc = RowProd["Credit"].ToString();
                        }
                        // map goes to the chosen side and the other side is "0". For example, map
                        // 200 on a Credit row gives AmountDebet "0" and AmountCredit "200".
                        if (RowProd["Debit"].ToString() != "")
                        {
                            debit = map.ToString(CultureInfo.InvariantCulture);
                            credit = "0";
                        }
                        else
                        {
                            debit = "0";
                            credit = map.ToString(CultureInfo.InvariantCulture);
                        }

                        StringBuilder myQueryAR = new StringBuilder();
                        // Every GL item carries the header's newSeq as DocNo, plus the mapping
                        // row's "D/K" flag and account group.
                        DbParameter[] dbParamsQueryAR = new DbParameter[]
                                            {
                                                    SqlParam("@DocNo", newSeq),
                                                    SqlParam("@DocItemID", newDocItemID),
                                                    SqlParam("@DocDate", DocDate),
                                                    SqlParam("@CompanyID", CompanyID),
                                                    SqlParam("@BusinessUnit", BusinessUnit),
                                                    SqlParam("@DKFlag", RowProd["D/K"].ToString()),
                                                    SqlParam("@AccountGroup", RowProd["AccountGroup"].ToString()),
                                                    SqlParam("@GLAccountID", GLAcc),
                                                    SqlParam("@CreateBy", userData.UserName),
                                                    SqlParam("@CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                    SqlParam("@ChangeBy", userData.UserName),
                                                    SqlParam("@ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)),
                                                    SqlParam("@AmountDebet", debit),
                                                    SqlParam("@AmountCredit", credit)
                                            };

                        // Same fixed values as the AR items: 'IDR' currencies, company-currency
                        // amounts equal to the document amounts, and ItemStatus '0'.
                        string queryItemProduct = "INSERT INTO [dbo].[PTRFINANCEITEM] " +
                                                  "([DocNo],[DocItemID],[FiscalYear],[FiscalPeriod],[CompanyID],[DocItemRef],[BusinessUnit] " +
                                                  ",[DKFlag],[AccountGroup],[GLAccountID],[Currency],[SubLedgerType],[SubLedgerID] " +
                                                  ",[CostCenter],[ProductID],[CreateBy],[CreateDate],[ChangeBy],[ChangeDate] " +
                                                  ",[AmountDebet],[AmountCredit],[AmountDebetCompCurr],[AmountCreditCompCurr] " +
                                                  ",[CompanyCurrency],[ItemStatus]) " +
                                                  "VALUES " +
                                                  "( " +
                                                  "@DocNo ,@DocItemID ,LEFT(@DocDate,4) , SUBSTRING(@DocDate,5,2) ,@CompanyID ,'' ,@BusinessUnit " +
                                                  ",@DKFlag ,@AccountGroup ,@GLAccountID ,'IDR' ,'' ,'' ,'' ,'' ,@CreateBy ,@CreateDate ,@ChangeBy ,@ChangeDate " +
                                                  ", @AmountDebet, @AmountCredit, @AmountDebet, @AmountCredit ,'IDR' ,'0' )";
                        myQueryAR.Append(queryItemProduct);
                        // Runs inside the open transaction, so a failure here also discards the
                        // header and the counter increment.
                        result = ((DatabaseBase)_database).Database.ExecuteQuery(myQueryAR.ToString(), dbParamsQueryAR);
                        resultRows.AddRange(result);
                    }
                }
                ((DatabaseBase)_database).Database.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rolls back the counter update, header and items, then rethrows to the caller.
                msgErr = ex.Message;
                ((DatabaseBase)_database).Database.RollBackTransaction();
                throw;
            }
            finally
            {
                ((DatabaseBase)_database).Database.CloseTransaction();
            }
        }
    }
}

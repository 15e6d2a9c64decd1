/*
 * Posts the current day's parked finance documents for one company and computes period-end profit
 * balances. RunAutoPost asks GetDocPark for the candidates and takes a new process number from
 * GetMaxProcessID. It writes one PCMFILOPOSTLOG header, sends each document through SaveDocument,
 * and writes one PCMFILOPOSTLOGDTL row per document. GetDocPark reads that detail log, so
 * documents already logged with status S for the day are skipped on a rerun. ProfitBalance works
 * inside one database transaction on the shared db field: it reads the configured accounts and
 * balances, fills balance rows, and hands them to InsertBalance through AccBalance and
 * AccBalanceCurrent. It commits, then generates journals outside the transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Util;
using System.Data;
using System.Data.SqlClient;
using SoldeVex.PriveBex;
using SoldeVex.PriveBex.Data.Element;


namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        //Auto Post Financial Area
        public void RunAutoPost(string company, string Token, ref Core.Application.Message.SolreraMessage e) {

            // PostingDate is the DB8 form of today. The same string goes into the header, into
            // every detail row's Date, and into GetDocPark's filter that skips documents already
            // posted today.
            string PostingDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);
            string PostingDatetime = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
            // ProcessTime gives a 24-hour clock string; a run started at 2:05:09 PM is stored as
            // 14:05:09.
            string processTime = ProcessTime(DateTime.Now);

            //Data Table Processs
            UserData user = UserData.GetByToken(Token);
            string retmsg = string.Empty;
            // This separate connection is only used to read the column layout of the two log
            // tables. Documents are read and saved through the class's db field.
            SoldeVex.PriveBex.Data.Access.IDatabase _db = DatabaseFactory.Create();


            // When no document qualifies, nothing is written, not even a log header.
            List<Dictionary<string, object>> _doc = GetDocPark(company);
            if (_doc.Count > 0) {
                // GetMaxProcessID returns 0 when the log is empty, so the first run ever gets
                // process 1. A log whose highest ProcessID is 41 gives 42.
                int maxProcessid = GetMaxProcessID();
                int processid = maxProcessid + 1;

                // The keys must match PCMFILOPOSTLOG column names, because the table's
                // FieldStructure is loaded from the database schema.
                Dictionary<string, object> dprocesshead = new Dictionary<string, object>();
                dprocesshead.Add("ProcessID", processid);
                dprocesshead.Add("PostingDate", PostingDate);
                dprocesshead.Add("CompanyID", company);
                dprocesshead.Add("ProcessTime", processTime);
                dprocesshead.Add("UserRun", user.UserName);
                dprocesshead.Add("DocProcessQty", _doc.Count);

                List<Dictionary<string, object>> _prologhd = new List<Dictionary<string, object>>();
                _prologhd.Add(dprocesshead);

                SolreraDataTable dt_log_hd = new SolreraDataTable("PCMFILOPOSTLOG");
                dt_log_hd.FieldStructure = _db.GetTableStructure("PCMFILOPOSTLOG").ToList();
                dt_log_hd.NewDataRows = _prologhd;
                // Save reports failure only through retmsg. Any text there stops the whole run
                // before any document is touched, and returns message 000005 with retmsg as its
                // parameter.
                dt_log_hd.Save(Token, ref retmsg);
                if (!string.IsNullOrWhiteSpace(retmsg))
                {
                    e = Core.Application.Message.GetMessage.GetMessageWithParam("000005", "EN", retmsg);
                    return;
                }


                // seq numbers the detail rows 1..n within this ProcessID. It counts skipped
                // documents as well as posted ones.
                int seq = 0;
                foreach (var item in _doc)
                {
                    seq += 1;
                    // e is reset for each document so the status and Notes below reflect only this
                    // document. After the loop, the caller sees the last document's message.
                    e = new Core.Application.Message.SolreraMessage();
                    string docNo = item["DocNo"].ToString();
                    string DocType = item["DocType"].ToString();
                    string DocTypeTo = item["DocTypeTo"].ToString();
                    string CompanyID = item["CompanyID"].ToString();

                    // An FP document with a blank DocTypeTo is not saved at all. It is still
                    // logged below, with status E.
                    bool checkDoc = true;
                    if (DocType == "FP")
                    {
                        if (string.IsNullOrWhiteSpace(DocTypeTo))
                        {
                            checkDoc = false;
                        }
                    }

                    if (checkDoc) {

                        //Get Data Detail
                        List<WhereClause> where_dt = new List<WhereClause>();
                        where_dt.Add(new WhereClause { FieldName = "DocNo", TargetValue = docNo, Operator = WhereClauseOperator.Equal });

                        // The header and items are matched on DocNo alone; the company is not part
                        // of the filter.
                        IEnumerable<Dictionary<string, object>> _dthead = db.GetData("PTRFINANCEHEAD", where_dt);
                        IEnumerable<Dictionary<string, object>> _dtitem = db.GetData("PTRFINANCEITEM", where_dt);

                        foreach (var dth in _dthead)
                        {
                            if (dth.ContainsKey("DocStatus"))
                            {                               
                                // Every header row that has a DocStatus column gets 9 before
                                // saving, whichever DocType it is.
                                dth["DocStatus"] = "9";                              
                            }
                            if (DocType == "FP")
                            {
                                //Update Doc For FP
                                dth["DocNo"] = "";
                                // For FP the header becomes a new document. DocNo is cleared, its
                                // type becomes DocTypeTo, DocTypeTo is cleared, and IntDocRef
                                // keeps the source number. The source FP row itself is not changed
                                // here.
                                dth["DocType"] = DocTypeTo;
                                dth["DocTypeTo"] = "";
                                dth["IntDocRef"] = docNo;
                            }                          
                        }

                        //Item
                        List<Dictionary<string, object>> _val = new List<Dictionary<string, object>>();
                        foreach (var itemdel in _dtitem)
                        {
                            Dictionary<string, object> dactual = new Dictionary<string, object>();
                            if (!itemdel.ContainsKey("FlagCrud"))
                            {
                                //Off , Not Reg
                                if (DocType == "FP"){
                                    itemdel["FlagCrud"] = "I";                                  
                                }
                                else {
                                    itemdel["FlagCrud"] = "U";
                                }
                            }
                            // For FP, the item DocNo and DocItemID are blanked so the copied items
                            // are not tied to the source document's keys.
                            if (itemdel.ContainsKey("DocNo"))
                            {
                                if (DocType == "FP")
                                {
                                    //Update Doc For FP
                                    itemdel["DocNo"] = "";
                                }                            
                            }
                            if (itemdel.ContainsKey("DocItemID")) {
                                if (DocType == "FP")
                                {
                                    //Update Doc For FP
                                    itemdel["DocItemID"] = "";
                                }
                            }


                            // Each item is wrapped in a dictionary keyed by its table name. This
                            // list of wrappers is what SaveDocument receives as the item
                            // collection.
                            dactual.Add("PTRFINANCEITEM", itemdel);
                            _val.Add(dactual);
                        }

                        
                        // docNo is passed by ref and may be rewritten by SaveDocument. That is why
                        // the detail log reads the number from item instead.
                        if (DocType == "FP")
                        {
                            //Create
                            SaveDocument("FIN", DocType, _dthead, _val, ActionSave.Create, false, false, Token, ref docNo, ref e, "WinSvc");
                            
                        }
                        else {
                            //Update
                            SaveDocument("FIN", DocType, _dthead, _val, ActionSave.Edit, false, false, Token, ref docNo, ref e, "WinSvc");
                        }

                    }


                    //Check Sukses || tidak
                    //Simpan Detail
                    string retstatus = checkDoc ? "S" : "E";
                    // Status S needs both a posted document and an empty message. For example, a
                    // document that SaveDocument rejects with text is logged E, and that text is
                    // stored in Notes.
                    if (!string.IsNullOrWhiteSpace(e.text))
                    {
                        retstatus = "E";
                    }

                    Dictionary<string, object> dlogdt = new Dictionary<string, object>();
                    dlogdt.Add("ProcessID", processid);
                    dlogdt.Add("Seq", seq);
                    dlogdt.Add("DocType",DocType);
                    // Recording the source DocNo with status S is what lets GetDocPark's NOT IN
                    // filter skip the document for the rest of the day. This holds for regular FP
                    // documents too, which are otherwise still selected.
                    dlogdt.Add("DocNo", item["DocNo"].ToString() );
                    dlogdt.Add("Status", retstatus);
                    dlogdt.Add("Notes", e.text);
                    dlogdt.Add("Date", PostingDate);

                    List<Dictionary<string, object>> _prologdt = new List<Dictionary<string, object>>();
                    _prologdt.Add(dlogdt);

                    SolreraDataTable dt_log_detail = new SolreraDataTable("PCMFILOPOSTLOGDTL");
                    dt_log_detail.FieldStructure = _db.GetTableStructure("PCMFILOPOSTLOGDTL").ToList();
                    dt_log_detail.NewDataRows = _prologdt;
                    // retmsg is not read after this save, so the loop goes on to the next document
                    // whatever the outcome.
                    dt_log_detail.Save(Token, ref retmsg);

                }

            }



        }

        /// <summary>
        /// Returns the highest ProcessID in PCMFILOPOSTLOG, or 0 when the table has no rows or the
        /// maximum is empty.
        /// </summary>
        public int GetMaxProcessID()
        {
            // The lock is held only while the maximum is read. The header with the new number is
            // saved later, in RunAutoPost.
            lock (processIdLock) {
                int retval = 0;
                List<WhereClause> where = new List<WhereClause>();
                List<string> fields = new List<string>();
                fields.Add("MAX(ProcessID) AS Id");

                // An aggregate with no where clauses returns a single row. On an empty table its
                // Id is NULL rather than missing.
                var maxRow = db.GetData("PCMFILOPOSTLOG", fields, where).FirstOrDefault();
                if (maxRow != null)
                {
                    // A database NULL turns into an empty string through ToString, so an empty
                    // table yields 0 here instead of a conversion error.
                    if (!string.IsNullOrWhiteSpace(maxRow["Id"].ToString()))
                    {
                        retval = Convert.ToInt32(maxRow["Id"].ToString());
                    }
                }

                return retval;
            }

           
        }

        /// <summary>
        /// Formats the time of day with a 24-hour clock, for example 09:30:00 or 17:45:12.
        /// </summary>
        public string ProcessTime(DateTime dt) {
            return dt.ToString("HH:mm:ss");
        }
        /// <summary>
        /// Returns DocNo, DocType, DocTypeTo and CompanyID of today's candidates for one company,
        /// all with DocStatus 2.
        /// </summary>
        public List<Dictionary<string, object>> GetDocPark(string company)
        {
            //Get Variable Data
            string PostingDate = DateConverter.Instance.DatetimeToDateStrDB8(DateTime.Now);

            //1. PostingDate for Without Regular
            //PostingDate Right Date Today

            //2. Regular
            //Check Date Today from Start Date & EndDate
            //RegularDate Right Date Today

            DateTime day = DateConverter.Instance.DateStrDB8ToDatetime(PostingDate);
            string errMessage = string.Empty;

            List<Dictionary<string, object>> _gethead = new List<Dictionary<string, object>>();


            StringBuilder str_sql = new StringBuilder();
            // The three branches are: non-FP documents posted today; FP documents with Regular 0
            // posted today; and FP documents with Regular 1 whose StartDate..EndDate range covers
            // today and whose RegularDate equals {1}, the day of the month. On the 15th, {1} is
            // 15. The outer filter drops any DocNo already logged S today. NOLOCK lets the read
            // see uncommitted rows.
            str_sql.AppendFormat(@" SELECT * FROM (SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                AND DocType <> 'FP' 
                AND PostingDate = '{0}' 
                AND CompanyID = '{2}' 
 
                UNION ALL 
 
                SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                AND DocType = 'FP' 
                AND Regular = '0' 
                AND PostingDate = '{0}' 
                AND CompanyID = '{2}' 
 
                UNION ALL 
 
                SELECT DocNo, DocType, DocTypeTo, CompanyID FROM PTRFINANCEHEAD WITH(NOLOCK) WHERE DocStatus = '2' 
                AND DocType = 'FP' 
                AND Regular = '1' 
                AND CompanyID = '{2}' 
                AND ('{0}' BETWEEN StartDate AND EndDate) 
                AND RegularDate = '{1}' 
                ) AS t 
 
                WHERE t.DocNo NOT IN ( SELECT DocNo FROM PCMFILOPOSTLOGDTL WHERE  Date = '{0}' AND Status = 'S' )  ", PostingDate, day.Day, EscapeSql(company));


            // errMessage receives the query's error text but is not checked. A failed query simply
            // returns whatever rows the call produced.
            _gethead = db.GetDataDictionaryByQuery(str_sql.ToString(), ref errMessage).ToList();

            return _gethead;
        }


        //Profit Balance
        public void ProfitBalance(string company, string periode, string year, string Token)
        {
            // x collects error text from every query in this method and is never read. Failures
            // surface only as exceptions, for example a missing first row.
            string x = string.Empty;
            UserData user = UserData.GetByToken(Token);
            // iscountingprofit is set to N on entry; nothing in this method changes it later.
            iscountingprofit = "N";

            (db as DatabaseBase).EnableTransaction = true;
            // Everything up to CommitTransaction runs in one read-uncommitted transaction: the
            // account lookups, the balance inserts, the status update and the success log. Any
            // exception rolls it back and writes an E closing log with the exception message. The
            // journal generation after the commit is not part of this transaction.
            try
            {
                //Open Transaction
                ((DatabaseBase)db).Database.BeginTransaction(IsolationLevel.ReadUncommitted);
                /*
                 * 1.GENERATE JOURNAL PROFIT
                 */

                //SELECT COA PROFIT 
                List<WhereClause> wgl = new List<WhereClause>();
                wgl.Clear();
                // COAPROFIT is the first chart-of-accounts row whose AccountSubTyp and
                // AccountClass are both PR. If none exists, FirstOrDefault gives null, the indexer
                // throws, and the catch rolls back.
                wgl.Add(new WhereClause { FieldName = "AccountSubTyp", TargetValue = "PR", Operator = WhereClauseOperator.Equal });
                wgl.Add(new WhereClause { FieldName = "AccountClass", TargetValue = "PR", Operator = WhereClauseOperator.Equal });

                List<Dictionary<string, object>> ccoa = db.GetData("PCMFILOCOAGL", wgl).ToList();
                string COAPROFIT = ccoa.FirstOrDefault()["GlAccount"].ToString();

                //SELECT COA Laba Berjalan 
                string query1 = string.Format(@" SELECT genparam.Value1, genparam.Value2, coa.AccountType, coa.AccountSubTyp, coa.AccountClass  FROM dbo.PCMEPGENPARAM AS genparam LEFT JOIN dbo.PCMFILOCOAGL AS coa ON coa.GlAccount = genparam.Value1  WHERE Parameter IN ( 'AUTOJURNALLABABERJALAN' ) ");
                // Each of the three PCMEPGENPARAM lookups takes Value1 of the first row as an
                // account number. The LEFT JOIN only adds columns that are not read here. A
                // missing parameter throws in the same way as a missing COAPROFIT.
                List<Dictionary<string, object>> cParam1 = db.GetDataDictionaryByQuery(query1,ref x).ToList();
                string COALABABERJALAN = cParam1.FirstOrDefault()["Value1"].ToString();

                //SELECT COA Laba | Rugi 
                string query2 = string.Format(@" SELECT genparam.Value1, genparam.Value2, coa.AccountType, coa.AccountSubTyp, coa.AccountClass  FROM dbo.PCMEPGENPARAM AS genparam LEFT JOIN dbo.PCMFILOCOAGL AS coa ON coa.GlAccount = genparam.Value1  WHERE Parameter IN ( 'AUTOJURNALPROFIT' ) ");
                List<Dictionary<string, object>> cParam2 = db.GetDataDictionaryByQuery(query2, ref x).ToList();
                string COAPROFITLOSS = cParam2.FirstOrDefault()["Value1"].ToString();

                //SELECT COA Laba | Rugi Ditahan 
                string query3 = string.Format(@" SELECT genparam.Value1, genparam.Value2, coa.AccountType, coa.AccountSubTyp, coa.AccountClass  FROM dbo.PCMEPGENPARAM AS genparam LEFT JOIN dbo.PCMFILOCOAGL AS coa ON coa.GlAccount = genparam.Value1  WHERE Parameter IN ( 'AUTOJURNALENDYEARLABADITAHAN' ) ");
                List<Dictionary<string, object>> cParam3 = db.GetDataDictionaryByQuery(query3, ref x).ToList();
                string COAENDYEARLABADITAHAN = cParam3.FirstOrDefault()["Value1"].ToString();
                string whcoa = string.Empty;


                //List COA
                if (periode == "01")
                {
                    // Periode is compared as the text 01, so a value of 1 takes the three-account
                    // branch. In period 01 the COAENDYEARLABADITAHAN account is also loaded,
                    // giving four accounts instead of three.
                    whcoa = string.Format("SELECT * FROM dbo.PCMFILOACCCOMPANY WHERE GlAccount IN ( '{0}', '{1}', '{2}', '{3}' )", EscapeSql(COAPROFIT), EscapeSql(COAPROFITLOSS), EscapeSql(COALABABERJALAN), EscapeSql(COAENDYEARLABADITAHAN));
                }
                else {
                    whcoa = string.Format("SELECT * FROM dbo.PCMFILOACCCOMPANY WHERE GlAccount IN ( '{0}', '{1}', '{2}' )", EscapeSql(COAPROFIT), EscapeSql(COAPROFITLOSS), EscapeSql(COALABABERJALAN));
                }
                
                // These PCMFILOACCCOMPANY rows are the dictionaries that the loop below fills in
                // and InsertBalance later receives. A configured account with no row here gets no
                // balance.
                List<Dictionary<string, object>> cLcoa = db.GetDataDictionaryByQuery(whcoa, ref x).ToList();

                /*
                 * 2.GENERATE ACCOUNT BALANCE
                */
                //Procedure 
                string query4 = string.Format(@"EXECUTE PFILOProfitBalance '{0}', '{1}', '{2}'", EscapeSql(periode), EscapeSql(year), EscapeSql(company));
                // Each row returned by PFILOProfitBalance must carry BusinessUnit, CostCenter,
                // Currency, CompanyCurrency, Profit and ProfitComp. These are read without checks.
                List<Dictionary<string, object>> cBalance = db.GetDataDictionaryByQuery(query4, ref x).ToList();

                //Amount Balance Last periode for GLAccount Laba Rugi
                string query5cl = string.Format(@" DECLARE @AmountBalanceLast DECIMAL(22,0)  DECLARE @AmountBalanceLastComp DECIMAL(22,0)  SELECT @AmountBalanceLast = AmountBalance, @AmountBalanceLastComp = AmountBalanceCompCurr FROM dbo.PTRFICOMPACCBALANCE   WHERE GlAccount = '{0}' AND FiscalYear = dbo.fn_formatdatetime(( DATEADD(mm, -1, CONVERT(DATETIME, '{1}' + '{2}' + '01')) ), 'yyyy') AND FiscalPeriod = dbo.fn_formatdatetime(( DATEADD(mm, -1, CONVERT(DATETIME, '{1}' + '{2}' + '01')) ), 'mm')  SELECT CASE WHEN @AmountBalanceLast IS NULL THEN 0 ELSE @AmountBalanceLast END AS AmountBalanceLast, CASE WHEN @AmountBalanceLastComp IS NULL THEN 0 ELSE @AmountBalanceLastComp END AS AmountBalanceLastComp ", EscapeSql(COAPROFIT), EscapeSql(year), EscapeSql(periode));
                // This reads the COAPROFIT balance one month before year plus periode. Periode 07
                // reads period 06 of the same year, and periode 01 reads period 12 of the previous
                // year. A missing row yields 0 through the CASE.
                List<Dictionary<string, object>> cBalancecl = db.GetDataDictionaryByQuery(query5cl, ref x).ToList();
                string AmountBalanceLast_cl = cBalancecl.FirstOrDefault()["AmountBalanceLast"].ToString();
                string AmountBalanceLastComp_cl = cBalancecl.FirstOrDefault()["AmountBalanceLastComp"].ToString();

                //Amount Balance Last periode for GLAccount Laba Berjalan
                string query5 = string.Format(@" DECLARE @AmountBalanceLast DECIMAL(22,0)  DECLARE @AmountBalanceLastComp DECIMAL(22,0)  DECLARE @AmountCreditLast DECIMAL(22,0)  DECLARE @AmountCreditLastComp DECIMAL(22,0)  DECLARE @AmountDebitLast DECIMAL(22,0)  DECLARE @AmountDebitLastComp DECIMAL(22,0)  SELECT @AmountBalanceLast = AmountBalance, @AmountBalanceLastComp = AmountBalanceCompCurr,    @AmountDebitLast = AmountDebet, @AmountDebitLastComp = AmountDebetCompCurr,    @AmountCreditLast = AmountCredit, @AmountCreditLastComp = AmountCreditCompCurr FROM dbo.PTRFICOMPACCBALANCE   WHERE GlAccount = '{0}' AND FiscalYear = '{1}' AND FiscalPeriod = '{2}'  SELECT CASE WHEN @AmountBalanceLast IS NULL THEN 0 ELSE @AmountBalanceLast END AS AmountBalanceLast, CASE WHEN @AmountBalanceLastComp IS NULL THEN 0 ELSE @AmountBalanceLastComp END AS AmountBalanceLastComp,  CASE WHEN @AmountDebitLast IS NULL THEN 0 ELSE @AmountDebitLast END AS AmountDebitLast, CASE WHEN @AmountDebitLastComp IS NULL THEN 0 ELSE @AmountDebitLastComp END AS AmountDebitLastComp,  CASE WHEN @AmountCreditLast IS NULL THEN 0 ELSE @AmountCreditLast END AS AmountCreditLast, CASE WHEN @AmountCreditLastComp IS NULL THEN 0 ELSE @AmountCreditLastComp END AS AmountCreditLastComp ", EscapeSql(COALABABERJALAN), EscapeSql(year), EscapeSql(periode));
                List<Dictionary<string, object>> cBalancelababerjalan = db.GetDataDictionaryByQuery(query5, ref x).ToList();
                // Unlike the query above, this reads the COALABABERJALAN balance for the same year
                // and period being closed, with each amount defaulting to 0.
                string AmountBalanceLast = cBalancelababerjalan.FirstOrDefault()["AmountBalanceLast"].ToString();
                string AmountBalanceLastComp = cBalancelababerjalan.FirstOrDefault()["AmountBalanceLastComp"].ToString();
                string AmountCreditLast = cBalancelababerjalan.FirstOrDefault()["AmountCreditLast"].ToString();
                string AmountCreditLastComp = cBalancelababerjalan.FirstOrDefault()["AmountCreditLastComp"].ToString();
                string AmountDebitLast = cBalancelababerjalan.FirstOrDefault()["AmountDebitLast"].ToString();
                string AmountDebitLastComp = cBalancelababerjalan.FirstOrDefault()["AmountDebitLastComp"].ToString();

                //Amount Ikhtisar Balance Last 
                string queryikhitsar = @" EXECUTE PFILOLABADITAHANAWALTAHUN '{0}', '{1}', '{2}', '{3}' ";
                string querydikhitsar = string.Format(queryikhitsar, EscapeSql(COAENDYEARLABADITAHAN), EscapeSql(COAPROFITLOSS), EscapeSql(year), EscapeSql(periode));
                List<Dictionary<string, object>> cBalancelababerjalanikhtisar = db.GetDataDictionaryByQuery(querydikhitsar, ref x).ToList();
                // PFILOLABADITAHANAWALTAHUN must return at least one row with all twelve named
                // columns. Otherwise the indexer throws and the work rolls back.
                string AmountLabaDitahanBalanceLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountBalanceLast"].ToString();
                string AmountLabaDitahanBalanceLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountBalanceLastComp"].ToString();
                string AmountLabaDitahanCreditLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountCreditLast"].ToString();
                string AmountLabaDitahanCreditLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountCreditLastComp"].ToString();
                string AmountLabaDitahanDebitLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountDebitLast"].ToString();
                string AmountLabaDitahanDebitLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountDebitLastComp"].ToString();
                string AmountIkhitsarBalanceLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarBalanceLast"].ToString();
                string AmountIkhitsarBalanceLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarBalanceLastComp"].ToString();
                string AmountIkhitsarCreditLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarCreditLast"].ToString();
                string AmountIkhitsarCreditLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarCreditLastComp"].ToString();
                string AmountIkhitsarDebitLast = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarDebitLast"].ToString();
                string AmountIkhitsarDebitLastComp = cBalancelababerjalanikhtisar.FirstOrDefault()["AmountIkhitsarDebitLastComp"].ToString();

                /*
                 * Currency
                 * */
                //Currency
                string currency = string.Empty;
                string currencycomp = string.Empty;

                string BusinessUnit = "";
                string CostCenter = "";
                // These start at 0 and empty so that, if the procedure returns no rows, the
                // journals after the commit get zero amounts. After a non-empty loop they hold the
                // last row's values.
                string Profit = "0";
                string ProfitComp = "0";

                // The same cLcoa dictionaries are overwritten on every pass of this loop. The
                // balance insert, status update and success log also repeat once per procedure
                // row.
                foreach (var item in cBalance)
                {
                    BusinessUnit = item["BusinessUnit"].ToString();
                    CostCenter = item["CostCenter"].ToString();
                    currency = item["Currency"].ToString();
                    currencycomp = item["CompanyCurrency"].ToString();

                    foreach (var item2 in cLcoa)
                    {
                        string Profitltd = string.Empty;
                        string ProfitltdComp = string.Empty;

                        // A blank Profit or ProfitComp counts as 0. Anything else that is not
                        // numeric makes Convert.ToDecimal throw below.
                        Profit = !string.IsNullOrWhiteSpace(item["Profit"].ToString()) ? item["Profit"].ToString() : "0";
                        ProfitComp = !string.IsNullOrWhiteSpace(item["ProfitComp"].ToString()) ? item["ProfitComp"].ToString() : "0";

                        //Periode PB - 12
                        //Periode 12 Paralel
                        //Periode 1 & without
                        if (item2["GlAccount"].ToString() == COALABABERJALAN && periode != "12")
                        {
                            //Laba Berjalan = Profit
                            Profitltd = Convert.ToString(Convert.ToDecimal(Profit));
                            // This branch and the final else compute the same value. The only case
                            // that differs is COAENDYEARLABADITAHAN in period 01.
                            ProfitltdComp = Convert.ToString(Convert.ToDecimal(ProfitComp));

                        }
                        else if (item2["GlAccount"].ToString() == COAENDYEARLABADITAHAN && periode == "01")
                        {
                            //Laba/Rugi Ditahan = LastAccBalance Laba Rugi Ditahan
                            Profitltd = Convert.ToString(Convert.ToDecimal(AmountLabaDitahanBalanceLast));
                            // In period 01 this account's balance is the procedure's
                            // AmountBalanceLast pair rather than the current profit.
                            ProfitltdComp = Convert.ToString(Convert.ToDecimal(AmountLabaDitahanBalanceLastComp));

                        }
                        else {

                            //normal
                            Profitltd = Convert.ToString(Convert.ToDecimal(Profit));
                            // For example, a Profit of 1500.00 converts to 1500.00 and back to the
                            // string 1500.00. The decimal round trip only normalizes and validates
                            // the text.
                            ProfitltdComp = Convert.ToString(Convert.ToDecimal(ProfitComp));
                        }


                        //ACCBALANCE FIELDS
                        //Business Unit
                        item2["BusinessUnit"] = BusinessUnit;
                        //Cost Center
                        item2["CostCenter"] = CostCenter;
                        //Sl Type
                        item2["SLType"] = "";
                        //Sl ID
                        item2["SLID"] = "";

                        //FiscalPeriod
                        item2["FiscalPeriod"] = periode;
                        //FiscalYear
                        item2["FiscalYear"] = year;
                        //AmountDebet
                        if (item2["GlAccount"].ToString() == COAPROFITLOSS)
                        {
                            //laba rugi
                            item2["AmountDebet"] = Profitltd;
                        }
                        else if (item2["GlAccount"].ToString() == COAENDYEARLABADITAHAN)
                        {
                            //Laba/Rugi Ditahan = LastAccBalance Laba Rugi Ditahan
                            item2["AmountDebet"] = AmountIkhitsarDebitLast;
                        }
                        else {
                            // Debit and credit are split by account. COAPROFITLOSS gets Profitltd
                            // as debit and 0 as credit. COAENDYEARLABADITAHAN copies the
                            // procedure's Ikhitsar debit and credit. Every other account gets 0
                            // debit and Profitltd as credit. With a profit of 1000, COAPROFITLOSS
                            // shows debit 1000 and COAPROFIT shows credit 1000.
                            item2["AmountDebet"] = 0;
                        }
                        

                        //AmountCredit
                        if (item2["GlAccount"].ToString() == COAPROFITLOSS)
                        {
                            //laba rugi
                            item2["AmountCredit"] = 0;
                        }
                        else if (item2["GlAccount"].ToString() == COAENDYEARLABADITAHAN)
                        {
                            //Laba/Rugi Ditahan = LastAccBalance Laba Rugi Ditahan
                            item2["AmountCredit"] = AmountIkhitsarCreditLast;
                        }
                        else
                        {
                            // The else branches match any account not caught by the first two
                            // checks. When two parameters name the same account, the earlier check
                            // wins.
                            item2["AmountCredit"] = Profitltd;
                        }

                        //AmountDebetCompCurr
                        if (item2["GlAccount"].ToString() == COAPROFITLOSS)
                        {
                            //laba rugi
                            item2["AmountDebetCompCurr"] = ProfitltdComp;
                        }
                        else if (item2["GlAccount"].ToString() == COAENDYEARLABADITAHAN)
                        {
                            //Laba/Rugi Ditahan = LastAccBalance Laba Rugi Ditahan
                            item2["AmountDebetCompCurr"] = AmountIkhitsarDebitLastComp;
                        }
                        else
                        {
                            // The company-currency amounts follow the same split as the
                            // transaction-currency ones, using ProfitltdComp and the Comp columns.
                            item2["AmountDebetCompCurr"] = 0;
                        }

                        //AmountCreditCompCurr
                        if (item2["GlAccount"].ToString() == COAPROFITLOSS)
                        {
                            //laba rugi
                            item2["AmountCreditCompCurr"] = 0;
                        }
                        else if (item2["GlAccount"].ToString() == COAENDYEARLABADITAHAN)
                        {
                            //Laba/Rugi Ditahan = LastAccBalance Laba Rugi Ditahan
                            item2["AmountCreditCompCurr"] = AmountIkhitsarCreditLastComp;
                        }
                        else
                        {
                            // Some amount fields hold strings and others hold int 0. The insert
                            // sees these mixed value types as they are.
                            item2["AmountCreditCompCurr"] = ProfitltdComp;
                        }

                        // AmountBalance equals Profitltd for every account, including
                        // COAENDYEARLABADITAHAN, whose debit and credit come from different
                        // figures.
                        item2["Currency"] = currency;
                        item2["CompanyCurrency"] = currencycomp;
                        item2["AmountBalance"] = Profitltd;
                        item2["AmountBalanceCompCurr"] = ProfitltdComp;
                        // CreateDate and ChangeDate are taken as two separate DateTime.Now
                        // readings, so they can differ by a second.
                        item2["CreateBy"] = user.UserName;
                        item2["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        item2["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                        item2["ChangeBy"] = user.UserName;

                    }

                    // Both properties point at the same list object. Changes made through one are
                    // seen through the other.
                    AccBalance = cLcoa;
                    AccBalanceCurrent = cLcoa;
                    // InsertBalance takes its rows from AccBalance and AccBalanceCurrent, which is
                    // why they must be set just before this call.
                    InsertBalance(Token);
                    // The account control status update and the success log are inside the
                    // transaction. A later exception discards them together with the balances.
                    UpdateStatusAccountControl(company, year, periode, Token);
                    InsertLogClosing("S", "Succes", company, year, periode, user.UserName);


                }


                ((DatabaseBase)db).Database.CommitTransaction();

                //Generate Jurnal
                GenerateJurnalProfit(year, periode, company, CostCenter, BusinessUnit, currency, currencycomp, Convert.ToDecimal(Profit), Convert.ToDecimal(ProfitComp), Token);

                // The COAENDYEARLABADITAHAN journal is generated only when closing period 01. Its
                // amounts are the procedure's AmountIkhitsarBalanceLast pair.
                if (periode == "01")
                {
                    GenerateJurnalLabaDitahan(year, periode, company, CostCenter, BusinessUnit, currency, currencycomp, Convert.ToDecimal(AmountIkhitsarBalanceLast), Convert.ToDecimal(AmountIkhitsarBalanceLastComp), Token);

                }

            }
            catch (Exception ec)
            {
                ((DatabaseBase)db).Database.RollBackTransaction();
                // The error log is written after the rollback, so it remains even though the
                // closing work was undone.
                InsertLogClosing("E", ec.Message, company, year, periode, user.UserName);

            }
            finally
            {
                ((DatabaseBase)db).Database.CloseTransaction();
            }
        }
    }
}

/*
 * Saves document header rows for a finance table through one shared SysCore, each instance holding
 * its own IDatabase. The first SaveDocHeader overload looks up the table's transaction type and
 * passes it to the second, which handles Remove, Create and Edit. On Create it issues the next
 * zero-padded document number from PCMBSENTERPRISENUMBERDOC and writes the same value to
 * PCMBSTRANSTYPE. It also stamps audit fields, assigns or continues a ProcessID, and fills AR
 * invoice and faktur numbers through GenerateInvoiceNo and GenerateFakturNo. The rows are saved
 * with SaveNonCommit under the caller's Token, and on Create SaveTableProcess is then called once
 * with the values left by the last row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Configuration;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {   
        /// <summary>
        /// Each SysCore gets its own connection from DatabaseFactory.Create() in the constructor,
        /// and every query and update below goes through it.
        /// </summary>
        public IDatabase db;
        /// <summary>
        /// Holds the message of the last faktur-limit failure just before it is thrown; on the
        /// shared Instance this text is visible to every caller.
        /// </summary>
        private string warningerror = "";
        private string iscountingprofit = "Y";

        /// <summary>
        /// Lazily created shared instance; the public constructor still lets callers build separate
        /// instances, each with its own db.
        /// </summary>
        private static SysCore instance;
        private static readonly object instanceLock = new object();
        public static SysCore Instance
        {
            get
            {
                // The lock makes concurrent first calls create only one instance; later calls
                // still take the lock before returning the cached one.
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new SysCore();
                }
                return instance;
            }
        }

        public SysCore()
        {
            db = DatabaseFactory.Create();
        }

        private List<Dictionary<string, object>> DataHeader { get; set; }
        private List<Dictionary<string, object>> DataDetail { get; set; }
        private List<Dictionary<string, object>> AccBalanceCurrent {get;set;}
        private List<Dictionary<string, object>> AccBalance { get; set; }
        object processIdLock = new object();

        /// <summary>
        /// Resolves the TransType for tableName from PCMBSTRANSHEADER and delegates to the overload
        /// that takes it explicitly.
        /// </summary>
        public string SaveDocHeader(string tableName, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            List<WhereClause> wTransHeader = new List<WhereClause>();
            wTransHeader.Add(
                new WhereClause()
                {
                    FieldName = "TableName",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableName
                }
            );

            // If no PCMBSTRANSHEADER row matches tableName, FirstOrDefault returns null and the
            // indexer on the next line throws.
            Dictionary<string, object> transTypeRow = db.GetData("PCMBSTRANSHEADER", wTransHeader).FirstOrDefault();
            string transType = transTypeRow["TransType"].ToString();

            return SaveDocHeader(tableName, transType, data, action, forceAction, simulate, user, Token);
        }

        /// <summary>
        /// Applies one ActionSave to every row in data and returns a document number: on Create the
        /// last number generated (empty if none was generated), on Edit the first row's DocNo, and
        /// on Remove an empty string.
        /// </summary>
        public string SaveDocHeader(string tableName, string transType, IEnumerable<Dictionary<string, object>> data, ActionSave action, bool forceAction, bool simulate, UserData user, string Token)
        {
            string retval = string.Empty;
            // The table wrapper needs the column structure of tableName before its row lists can
            // be saved.
            SolreraDataTable dt = new SolreraDataTable(this.db, tableName);
            dt.FieldStructure = db.GetTableStructure(tableName).ToList();
            
            string tempNo = "";
            string currentid = "";
            string retValue = "";
            string processid = string.Empty;
            string processIdNew = string.Empty;
            string seq = string.Empty;
            string seqNew = string.Empty;
            string doctype = string.Empty;
            // Remove passes the rows straight to the delete list with no stamping or numbering.
            if (action == ActionSave.Remove)
            {
                dt.DeleteDataRows = data.ToList();
                dt.SaveNonCommit(Token);
            }
            
            // Create numbers, stamps and completes each row in place, then inserts them all in one
            // SaveNonCommit.
            if (action == ActionSave.Create)
            {
                string docfield = string.Empty;
                List<WhereClause> wEnterpriseNumberDoc = new List<WhereClause>();
                wEnterpriseNumberDoc.Add(
                    new WhereClause()
                    {
                        FieldName = "TableName",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = tableName
                    }
                );
                // When the table has no numbering row, docfield stays empty and no document number
                // is generated, so retValue and the returned value remain empty.
                Dictionary<string, object> EnterpriseNumberDoc = db.GetData("PCMBSENTERPRISENUMBERDOC", wEnterpriseNumberDoc).FirstOrDefault();
                if (EnterpriseNumberDoc != null)
                {
                    currentid = EnterpriseNumberDoc["CurrentID"].ToString();
                    docfield = EnterpriseNumberDoc["FieldName"].ToString();
                }

                foreach (Dictionary<string, object> dr in data)
                {
                    
                    // Proses tambah otomatis ke tabel EnterpriseNumberDoc
                    if (!string.IsNullOrEmpty(docfield))
                    {
                        if (dr.ContainsKey(docfield))
                        {
                           
                            tempNo = "";
                            // Builds a string of zeros as long as the stored CurrentID, so the new
                            // number keeps the same width.
                            for (int i = 0; i < currentid.Length; i++)
                            {
                                tempNo += "0";
                            }

                            retValue = (long.Parse(currentid) + 1).ToString();
                            // Example: CurrentID "00041" gives tempNo "00000" and retValue "42",
                            // then "000" + "42" = "00042". If the increment adds a digit, such as
                            // "99" to "100", the Substring length is negative and it throws.
                            retValue = tempNo.Substring(0, tempNo.Length - retValue.Length) + retValue;
                            // Carrying the new value forward gives the next row in the same batch
                            // the following number instead of a duplicate.
                            currentid = retValue;

                            List<SolreraDataField> currfield = new List<SolreraDataField>();
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "CurrentID",
                                FieldDataType = DataType.String,
                                DataValue = retValue
                            });
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "ChangeBy",
                                FieldDataType = DataType.String,
                                DataValue = user.UserName
                            });
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "ChangeDate",
                                FieldDataType = DataType.String,
                                DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)
                            });

                            List<WhereClause> whrdocfield = new List<WhereClause>();

                            whrdocfield.Add(
                                new WhereClause()
                                {
                                    FieldName = "TableName",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = tableName
                                }
                            );
                            whrdocfield.Add(
                                new WhereClause()
                                {
                                    FieldName = "FieldName",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = docfield
                                }
                            );

                            // Stores the issued number back on the numbering row matched by both
                            // TableName and FieldName, together with who changed it and when.
                            db.UpdateData("PCMBSENTERPRISENUMBERDOC", currfield, whrdocfield);

                            // The same CurrentID, ChangeBy and ChangeDate are written again, this
                            // time to the PCMBSTRANSTYPE row for transType.
                            currfield.Clear();
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "CurrentID",
                                FieldDataType = DataType.String,
                                DataValue = retValue
                            });
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "ChangeBy",
                                FieldDataType = DataType.String,
                                DataValue = user.UserName
                            });
                            currfield.Add(new SolreraDataField()
                            {
                                FieldName = "ChangeDate",
                                FieldDataType = DataType.String,
                                DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)
                            });
                            whrdocfield.Clear();
                            whrdocfield.Add(
                                new WhereClause()
                                {
                                    FieldName = "TransType",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = transType
                                }
                            );

                            db.UpdateData("PCMBSTRANSTYPE", currfield, whrdocfield);

                            // The row receives the padded number in whichever column
                            // PCMBSENTERPRISENUMBERDOC named.
                            dr[docfield] = retValue;
                        }
                    }

                    // Audit columns are overwritten only when the row already has those keys;
                    // missing keys are not added.
                    if (dr.ContainsKey("CreateBy"))
                    {
                        dr["CreateBy"] = user.UserName;
                    }
                    if (dr.ContainsKey("CreateDate"))
                    {
                        dr["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }
                    if (dr.ContainsKey("ChangeBy"))
                    {
                        dr["ChangeBy"] = user.UserName;
                    }
                    if (dr.ContainsKey("ChangeDate"))
                    {
                        dr["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }

                    // A non-empty ProcessID continues an existing process at its next sequence,
                    // while an empty one gets a new ProcessID starting at sequence 1.
                    if (dr.ContainsKey("ProcessID"))
                    {
                        processid = dr["ProcessID"].ToString();
                        if (processid!="")
                        {
                            processIdNew = processid;

                            wEnterpriseNumberDoc.Clear();
                            wEnterpriseNumberDoc.Add(
                                new WhereClause()
                                {
                                    FieldName = "ProcessID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = processid
                                }
                            );

                            // Takes the highest Sequence for this ProcessID and adds one. If
                            // PCMBSPROCRUNDETAIL has no row for it, proc is null and the next line
                            // throws.
                            Dictionary<string, object> proc = db.GetData("PCMBSPROCRUNDETAIL", wEnterpriseNumberDoc).OrderByDescending(x => x["Sequence"]).FirstOrDefault();
                            seqNew = (Convert.ToDecimal(proc["Sequence"].ToString())+1).ToString();
                        }
                        else
                        {
                            wEnterpriseNumberDoc.Clear();
                            wEnterpriseNumberDoc.Add(
                                new WhereClause()
                                {
                                    FieldName = "TableName",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = "PCMBSPROCRUNDETAIL"
                                }
                            );
                            wEnterpriseNumberDoc.Add(
                                new WhereClause()
                                {
                                    FieldName = "FieldName",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = "ProcessID"
                                }
                            );

                            // The current ProcessID counter is read from the numbering row keyed
                            // by table PCMBSPROCRUNDETAIL and field ProcessID; it is not updated
                            // in this method.
                            Dictionary<string, object> processNumberDoc = db.GetData("PCMBSENTERPRISENUMBERDOC", wEnterpriseNumberDoc).FirstOrDefault();
                            seq = processNumberDoc["CurrentID"].ToString();

                            string errMessage = string.Empty;
                            List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
                            var sb = new StringBuilder();

                            // A separate DbAccess is opened from the SolreraDataAccess
                            // configuration section to run the padding query below.
                            DataConfigSection sectionConfig = ConfigurationManager.GetSection("SolreraDataAccess") as DataConfigSection;
                            DbParameter[] parameter = new DbParameter[0];
                            DbParameter[] outParameter = new DbParameter[0];
                            DbAccess SqlDbAccess = new DbAccess(sectionConfig.DatabaseType, sectionConfig.Server, sectionConfig.Database, sectionConfig.User, sectionConfig.Password);

                            // Left-pads the incremented counter to 8 characters; for example,
                            // CurrentID "41" becomes "42", then '0000000' + '42' is "000000042",
                            // and RIGHT(..., 8) gives "00000042".
                            sb.Append(string.Format("DECLARE @a VARCHAR(8) = RIGHT(('0000000' + '{0}'),8) ", (Convert.ToDecimal(seq) + 1).ToString()));

                            sb.Append(" SELECT @a AS a ");
                            // The same SELECT text is run first as a non-query and then again to
                            // read column a, which becomes the new ProcessID.
                            SqlDbAccess.ExecuteNonQuery(parameter, ref outParameter, true, sb.ToString(), ref errMessage);
                            results = (List<Dictionary<string, object>>)SqlDbAccess.ExecuteToDictionary(parameter, ref outParameter, sb.ToString(), ref errMessage);
                            processIdNew = results.FirstOrDefault()["a"].ToString();


                            seqNew = "1";
                        }


                        // processIdNew and seqNew keep their values from row to row, so
                        // SaveTableProcess receives those set by the last row that has a ProcessID
                        // key.
                        dr["ProcessID"] = processIdNew;
                        

                    }

                    // doctype is not reset per row, so a row without a DocType key reuses the
                    // previous row's value.
                    if (dr.ContainsKey("DocType"))
                    {
                        doctype = dr["DocType"].ToString();
                    }

                   

                    // Invoice and faktur numbers are handled only for AR rows that carry an
                    // InvoiceNumber key; an invoice number is issued only when DocStatus is "9".
                    if (dr.ContainsKey("InvoiceNumber"))
                    {
                        if (doctype == "AR")
                        {
                            string docstatus = dr["DocStatus"].ToString();
                            if (docstatus == "9")
                            {
                                string year = dr["FiscalYear"].ToString();
                                string invoiceno = this.GenerateInvoiceNo(year, doctype, Token);
                                dr["InvoiceNumber"] = invoiceno;
                            }

                            // AR rows here must contain FakturFlag and FiscalYear keys, or the
                            // indexer throws.
                            string fakturflag = dr["FakturFlag"].ToString();
                            if (fakturflag == "1")
                            {
                                string year = dr["FiscalYear"].ToString();
                                string fakturno = this.GenerateFakturNo(year, doctype, Token);
                                // GenerateFakturNo returns "N" when no faktur number is left. The
                                // exception then stops the batch before the rows are inserted,
                                // although numbering rows updated for earlier rows have already
                                // been written through db.UpdateData.
                                if (fakturno != "N")
                                {
                                    dr["FakturNumber"] = fakturno;
                                }
                                else
                                {
                                    this.warningerror = "Could not save document, because the faktur number has reached the maximum number!";
                                    throw new Exception(this.warningerror);
                                }
                            }


                        }
                    }
                    
                }

                
                // The rows changed in the loop are inserted together under Token without
                // committing.
                dt.NewDataRows = data.ToList();
                dt.SaveNonCommit(Token);
                // Only the number issued for the last numbered row is returned.
                retval = retValue;

                
                // Records the process step once per call, using the last row's doctype, ProcessID
                // and sequence and the last generated document number.
                this.SaveTableProcess(transType, doctype, retval, processIdNew, seqNew, Token);
                
            }
            
             

            // Edit stamps the change fields and fills in AR invoice and faktur numbers only where
            // they are still empty.
            if (action == ActionSave.Edit)
            {
                foreach (Dictionary<string, object> dr in data)
                {
                    if (dr.ContainsKey("ChangeBy"))
                    {
                        dr["ChangeBy"] = user.UserName;
                    }
                    if (dr.ContainsKey("ChangeDate"))
                    {
                        dr["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                    }

                    if (dr.ContainsKey("DocType"))
                    {
                        doctype = dr["DocType"].ToString();
                    }


                    // As in Create, doctype carries over from an earlier row when this row has no
                    // DocType key.
                    if (doctype == "AR")
                    {

                        if (dr.ContainsKey("InvoiceNumber"))
                        {
                            // An invoice number that is already set is kept, so editing never
                            // renumbers a document.
                            if (dr["InvoiceNumber"].ToString() != "")
                            {
                                //NO ACTION
                            }
                            else
                            {
                                string docstatus = dr["DocStatus"].ToString();
                                if (docstatus == "9")
                                {
                                    string year = dr["FiscalYear"].ToString();
                                    string invoiceno = this.GenerateInvoiceNo(year, doctype, Token);
                                    dr["InvoiceNumber"] = invoiceno;
                                }
                            }

                        }

                        // Unlike Create, this reads FakturFlag, and FakturNumber when the flag is
                        // "1", for every AR row whether or not it has an InvoiceNumber key, so
                        // those keys must be present.
                        string fakturflag = dr["FakturFlag"].ToString();
                        if (fakturflag == "1")
                        {
                            if (dr["FakturNumber"].ToString() != "")
                            {
                                //NO ACTION
                            }
                            else
                            {
                                string year = dr["FiscalYear"].ToString();
                                string fakturno = this.GenerateFakturNo(year, doctype, Token);
                                if (fakturno != "N")
                                {
                                    dr["FakturNumber"] = fakturno;
                                }
                                else
                                {
                                    this.warningerror = "Could not save document, because the faktur number has reached the maximum number!";
                                    throw new Exception(this.warningerror);
                                }
                            }


                        }

                    }

                }

                // The edited rows are written as updates under the same Token without committing.
                dt.UpdateDataRows = data.ToList();
                dt.SaveNonCommit(Token);
                // The first row's DocNo is returned, so data must contain at least one row that
                // has a DocNo key.
                retval = data.ElementAt(0)["DocNo"].ToString();
                
            }
            
            
            // When action matches none of the three branches, this is still the empty string it
            // started as.
            return retval;
        }
    }
}

/*
 * Saves a business document and its detail rows inside one database transaction, wrapping the save
 * with hook methods that are configured in a table and invoked by reflection. It reads the
 * transaction-type row to find the header table, then runs every hook registered for the pre
 * region; these hooks share one parameter dictionary and can stop the save through a "response"
 * entry. Next it writes the header and detail, posts the journal for FIN documents with DocStatus
 * "9", and runs the post-region hooks with the same dictionary. For FIN documents it also
 * recomputes the status of referenced items, builds a voucher number stored as ExternalID and
 * advances the voucher counter. Finally it rolls back when simulating or on an exception, commits
 * otherwise, and closes the transaction in finally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;

using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;

using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Data.Access;

using SoldeVex.PriveBex.Service.Data.Contract;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// header is read only through its first element. docNo receives the number returned by
        /// SaveDocHeader. errorMessage receives the last hook response or exception message.
        /// forceAction lets the save go on past a hook response that is not Info, or past a
        /// pre-hook exception. When simulate is true, the whole run still happens but ends in a
        /// rollback.
        /// </summary>
        public void SaveDocument(string transType, string docType,
            IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail,
            ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage,
            string aksesFrom)
        {
            (this.db as  DatabaseBase).EnableTransaction = true;
            // warningerror is a class field. Clearing it here means the catch block reports the
            // exception's own message, unless warningerror was set to a non-empty value before the
            // exception reached the catch.
            warningerror = "";
            try
            {
                (this.db as DatabaseBase).Database.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted);

                // One clause list is reused for most queries in this method. Each later query
                // clears it first, so no filter from an earlier lookup carries over.
                List<WhereClause> wc = new List<WhereClause>();
                wc.Add(new WhereClause
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });

                // Only the first row matching transType is used. When none matches, nothing is
                // saved, no commit or rollback is issued in this method, and only CloseTransaction
                // in finally runs.
                Dictionary<string, object> transHeader = this.db.GetData("PCMBSTRANSHEADER", wc).FirstOrDefault();
                if (transHeader != null)
                {
                    // The user resolved from the token is handed to the hooks and to the header
                    // and detail saves, and it supplies ChangeBy for the status updates below.
                    UserData user = UserData.GetByToken(Token);
                    // The TableName column names the header table that SaveDocHeader writes to, so
                    // each transaction type can use its own table.
                    string table = transHeader["TableName"].ToString();
                    #region Execute Method Pre FILO

                     // This single dictionary is the whole contract with the hooks. Each hook
                     // receives it, may hand back a replacement through Args[0], and the returned
                     // dictionary is what the next hook and every post hook see. Only the first
                     // header row goes in, while all detail rows are passed.
                     Dictionary<string, object> param = new Dictionary<string, object>();
                     param.Add("db", this.db);
                     param.Add("user", user);
                     param.Add("transType", transType);
                     param.Add("docType", docType);
                     param.Add("header", header.FirstOrDefault());
                     param.Add("detail", detail);
                     param.Add("action", action);

                    // Selects hook rows whose RegionExec is PRE_FILO_VALID. They run in the order
                    // GetData returns them.
                    wc.Clear();
                    wc.Add(new WhereClause
                        {
                            FieldName = "RegionExec",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "PRE_FILO_VALID"
                        });
                    // With no matching rows, the loop does nothing and the save goes ahead
                    // directly.
                    IEnumerable<Dictionary<string, object>> msysmethod = this.db.GetData("PCMEPSYSACTMETH", wc);

                    // These locals are declared outside both hook loops, and the post loop reuses
                    // them. After each loop they hold the values from the last row processed.
                    string dllName = "";
                    string namespaceName = "";
                    string className = "";
                    string methodDesc = "";
                    foreach (Dictionary<string, object> mm in msysmethod)
                    {
                        dllName = mm["DllName"].ToString();
                        namespaceName = mm["Namespace"].ToString();
                        className = mm["ClassName"].ToString();
                        string methodName = mm["MethodName"].ToString();
                        methodDesc = mm["MethodDesc"].ToString();
                        // The type name is the namespace and class joined by a dot. For example,
                        // Namespace "A.B" with ClassName "C" gives "A.B.C", which is looked up in
                        // the assembly named by DllName.
                        string fullName = string.Format("{0}.{1}", namespaceName, className);

                        try
                        {
                            // The parameter dictionary is wrapped in an array passed by ref, so
                            // the invoked method can put a different dictionary back in slot 0.
                            object[] Args = { param };
                            ReflectionUtil.Instance.InvokeMethod(dllName, fullName, methodName, 1, ref Args,aksesFrom);
                            {
                                // Whatever the hook left in Args[0] becomes the shared dictionary.
                                // If it is not a Dictionary<string, object>, the cast throws, and
                                // the catch below treats that like a hook failure.
                                param = (Dictionary<string, object>)Args[0];
                                // A "response" entry stays in the shared dictionary, so later
                                // hooks see it too, and the check runs again after every later
                                // hook unless a hook removes it.
                                if (param.ContainsKey("response"))
                                {
                                    // errorMessage is overwritten by each responding hook, so with
                                    // forceAction set the last response is the one returned.
                                    // Without forceAction, any type other than Info returns at
                                    // once, before anything is saved and with docNo left
                                    // unchanged.
                                    errorMessage = (SolreraMessage)param["response"];
                                    if (!forceAction) if (errorMessage.type != MessageType.Info) return;
                                }
                            }
                        }
                        catch (Exception exs)
                        {
                            // A hook exception is turned into message 000005 carrying the
                            // exception text. Without forceAction the save stops here; with it,
                            // the loop moves on to the next hook.
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN",exs.Message);
                            if (!forceAction) return;
                        }
                    }

                    #endregion
                   
                    //save
                    docNo = this.SaveDocHeader(table,transType, header,action, forceAction, simulate, user, Token);
                    // The detail rows are written under the docNo that SaveDocHeader returned, so
                    // the header must be saved first.
                    this.SaveDocDetail(transType, detail, user, Token, docNo, docType);
                    // Journal posting is limited to FIN documents and depends only on the status
                    // of the first header row.
                    if (transType == "FIN")
                    {
                        // ElementAt(0) throws when header is empty, and the indexer throws when
                        // DocStatus is missing. Either exception reaches the catch, which rolls
                        // back.
                        Dictionary<string, object> dic = header.ElementAt(0);
                        string DocStatus =  dic["DocStatus"].ToString();
                        if (DocStatus == "9")//approved
                        {
                            // Posting happens after both header and detail are written and before
                            // the post hooks run, using the newly assigned docNo.
                            PostJournalDoc(docNo,Token);
                        }
                    }

                    #region Execute Method Post FILO

                    // Post-region hooks are selected the same way, by RegionExec POST_FILO_VALID.
                    wc.Clear();
                    wc.Add(new WhereClause
                    {
                        FieldName = "RegionExec",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "POST_FILO_VALID"
                    });
                    // Unlike the pre loop, responses are not checked here, and an exception only
                    // overwrites errorMessage. As a result, the rest of the save always continues.
                    IEnumerable<Dictionary<string, object>> msysmethods = this.db.GetData("PCMEPSYSACTMETH", wc);
                    foreach (Dictionary<string, object> mm in msysmethods)
                    {
                        dllName = mm["DllName"].ToString();
                        namespaceName = mm["Namespace"].ToString();
                        className = mm["ClassName"].ToString();
                        string methodName = mm["MethodName"].ToString();
                        methodDesc = mm["MethodDesc"].ToString();
                        string fullName = string.Format("{0}.{1}", namespaceName, className);
                        try
                        {
                            object[] Args = { param };
                            ReflectionUtil.Instance.InvokeMethod(dllName, fullName, methodName, 1, ref Args, aksesFrom);
                            {
                                param = (Dictionary<string, object>)Args[0];
                            }
                        }
                        catch (Exception exs)
                        {
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN",exs.Message);
                        }
                    }

                    // This status recalculation runs only when the document is FIN and its first
                    // header row has TransTypeRef FIN. It updates each item that this document's
                    // items point to through RefDocID and DocItemRef.
                    if (transType == "FIN" && header.FirstOrDefault()["TransTypeRef"].ToString() == "FIN")
                    {
                        wc.Clear();
                        // Finds this document's own items that carry a non-empty RefDocID, meaning
                        // items that refer to another document item.
                        wc.Add(new WhereClause
                        {
                            FieldName = "DocNo",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = docNo
                        });
                        wc.Add(new WhereClause
                        {
                            FieldName = "RefDocID",
                            Operator = WhereClauseOperator.NotEqual,
                            TargetValue = ""
                        });
                        List<Dictionary<string, object>> cekItemPayment = this.db.GetData("PTRFINANCEITEM", wc).ToList();
                        if (cekItemPayment.Count() > 0)
                        {
                            foreach (Dictionary<string, object> m in cekItemPayment)
                            {
                                // When a key is missing, the value stays an empty string, and the
                                // queries below then filter on empty values.
                                string refDocNo = string.Empty;
                                string refDocItemID = string.Empty;

                                if (m.ContainsKey("RefDocID"))
                                {
                                    refDocNo = m["RefDocID"].ToString();
                                }

                                if (m.ContainsKey("DocItemRef"))
                                {
                                    refDocItemID = m["DocItemRef"].ToString();
                                }
                                // amountDoc is the amount of the referenced item. It takes
                                // AmountCredit when that text is not "0", otherwise AmountDebet
                                // when that text is not "0", and otherwise stays 0. The test
                                // compares text, so a value such as "0.00" counts as non-zero and
                                // is used as the amount.
                                decimal amountDoc = new decimal(0);
                                wc.Clear();
                                wc.Add(new WhereClause
                                {
                                    FieldName = "DocNo",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocNo
                                });
                                wc.Add(new WhereClause
                                {
                                    FieldName = "DocItemID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocItemID
                                });
                                // FirstOrDefault gives null when the referenced item is not found,
                                // so Count() is called on whatever row comes back.
                                Dictionary<string, object> cekTheDocument = this.db.GetData("PTRFINANCEITEM", wc).FirstOrDefault();
                                if (cekTheDocument.Count() > 0)
                                {
                                    if (cekTheDocument["AmountCredit"].ToString() != "0")
                                    {
                                        amountDoc = Convert.ToDecimal(cekTheDocument["AmountCredit"].ToString());
                                    }
                                    else if (cekTheDocument["AmountDebet"].ToString() != "0")
                                    {
                                        amountDoc = Convert.ToDecimal(cekTheDocument["AmountDebet"].ToString());
                                    }
                                }

                                // Totals are summed over every item, in any document, that refers
                                // to the same referenced item, including the items just saved
                                // under this document.
                                decimal amountDocDebet = new decimal(0);
                                decimal amountDocCredit = new decimal(0);
                                decimal amountDocAvail = new decimal(0);
                                wc.Clear();
                                wc.Add(new WhereClause
                                {
                                    FieldName = "RefDocID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocNo
                                });
                                wc.Add(new WhereClause
                                {
                                    FieldName = "DocItemRef",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocItemID
                                });
                                // Each row must have parseable AmountDebet and AmountCredit
                                // values; a conversion failure goes to the catch and rolls
                                // everything back.
                                List<Dictionary<string, object>> getPaymentForStatus = this.db.GetData("PTRFINANCEITEM", wc).ToList();
                                foreach (Dictionary<string, object> getS in getPaymentForStatus)
                                {
                                    amountDocDebet = amountDocDebet + Convert.ToDecimal(getS["AmountDebet"].ToString());
                                    amountDocCredit = amountDocCredit + Convert.ToDecimal(getS["AmountCredit"].ToString());
                                }
                                // The available amount is the debit total when it is positive,
                                // otherwise the credit total. For example, debit totals of 0 and
                                // credit totals of 300 give 300. If both totals are zero or
                                // negative, the available amount is 0.
                                if (amountDocDebet > new decimal(0))
                                {
                                    amountDocAvail = amountDocDebet;
                                }
                                else if (amountDocCredit > new decimal(0))
                                {
                                    amountDocAvail = amountDocCredit;
                                }

                                // The status compares the referenced amount with the referring
                                // totals. For example, with amountDoc at 1000: totals of 1000 give
                                // "2", totals of 400 give "1", and totals of 1200 give "0". With
                                // no referring rows, the available amount is 0, so 1000 gives "1"
                                // and an amount of 0 gives "2".
                                string docItemStatus = "0";
                                if (amountDoc == amountDocAvail)
                                {
                                    docItemStatus = "2";
                                }
                                else if (amountDoc > amountDocAvail)
                                {
                                    docItemStatus = "1";
                                }

                                // The computed status, the user and the change time are written to
                                // the referenced item row, which is matched on DocNo and
                                // DocItemID.
                                List<SolreraDataField> updatedf = new List<SolreraDataField>();
                                updatedf.Clear();
                                updatedf.Add(new SolreraDataField
                                {
                                    FieldName = "ItemStatus",
                                    FieldDataType = DataType.String,
                                    DataValue = docItemStatus
                                });
                                updatedf.Add(new SolreraDataField
                                {
                                    FieldName = "ChangeBy",
                                    FieldDataType = DataType.String,
                                    DataValue = user.UserName
                                });
                                // ChangeDate is stored as a string from DatetimeToDateStrDB14.
                                // DateTime.Now is read separately for each table, so the two rows
                                // can get slightly different times.
                                updatedf.Add(new SolreraDataField
                                {
                                    FieldName = "ChangeDate",
                                    FieldDataType = DataType.String,
                                    DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)
                                });
                                List<WhereClause> clause = new List<WhereClause>();
                                clause.Clear();
                                clause.Add(new WhereClause
                                {
                                    FieldName = "DocNo",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocNo
                                });
                                clause.Add(new WhereClause
                                {
                                    FieldName = "DocItemID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocItemID
                                });
                                this.db.UpdateData("PTRFINANCEITEM", updatedf, clause);

                                // The same status is mirrored onto the PTRFILOPOSTING row with the
                                // same DocNo and DocItemID, so both tables carry matching
                                // ItemStatus values.
                                List<SolreraDataField> updatedFilo = new List<SolreraDataField>();
                                updatedFilo.Clear();
                                updatedFilo.Add(new SolreraDataField
                                {
                                    FieldName = "ItemStatus",
                                    FieldDataType = DataType.String,
                                    DataValue = docItemStatus
                                });
                                updatedFilo.Add(new SolreraDataField
                                {
                                    FieldName = "ChangeBy",
                                    FieldDataType = DataType.String,
                                    DataValue = user.UserName
                                });
                                updatedFilo.Add(new SolreraDataField
                                {
                                    FieldName = "ChangeDate",
                                    FieldDataType = DataType.String,
                                    DataValue = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now)
                                });
                                List<WhereClause> clauseFilo = new List<WhereClause>();
                                clauseFilo.Clear();
                                clauseFilo.Add(new WhereClause
                                {
                                    FieldName = "DocNo",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocNo
                                });
                                clauseFilo.Add(new WhereClause
                                {
                                    FieldName = "DocItemID",
                                    Operator = WhereClauseOperator.Equal,
                                    TargetValue = refDocItemID
                                });
                                this.db.UpdateData("PTRFILOPOSTING", updatedFilo, clauseFilo);

                            }

                        }
                    }
                    #endregion
                    #region Update External ID PTRFINANCE

                    // The voucher-number region runs for every FIN document, whatever its
                    // TransTypeRef, after all hooks and status updates.
                    if (transType == "FIN")
                    {
                        // This DocNo comes from the incoming header row, not from the docNo
                        // returned by SaveDocHeader. The ExternalID update below targets this
                        // value.
                        string Docno = header.FirstOrDefault()["DocNo"].ToString();
                        string GLAccountID = string.Empty;
                        string TransTypeRef = header.FirstOrDefault()["TransTypeRef"].ToString();
                        string FiscalPeriod = header.FirstOrDefault()["FiscalPeriod"].ToString();
                        string FiscalYear = header.FirstOrDefault()["FiscalYear"].ToString();
                        string JournalCode = string.Empty;
                        string GenTransactionNo = string.Empty;
                        // These values are shared across every item and branch below. The values
                        // left after the last item that produced a number are the ones stored as
                        // ExternalID and written back to the counter.
                        string addingZero = "";
                        string addingZeroL = "";
                        string LastIDStr = "";
                        Dictionary<string, object> itemFinance = new Dictionary<string, object>();

                        // Flattens every detail dictionary into key/value pairs. Each entry keyed
                        // "PTRFINANCEITEM" must hold a Dictionary<string, object> item, or the
                        // cast below throws.
                        List<VDataCollection> VDataCol = detail.SelectMany(items => items, (items, item) => new VDataCollection
                        {
                            Key = item.Key,
                            Value = item.Value
                        }).ToList();
                        // When detail carries no entries at all, neither ExternalID nor the
                        // counter is touched.
                        if (VDataCol.Count > 0)
                        {
                            List<Dictionary<string, object>> lstItem = new List<Dictionary<string, object>>();
                            var lstV = VDataCol.Where(f => f.Key.ToString() == "PTRFINANCEITEM").ToList();
                            foreach (VDataCollection vlstt in lstV)
                            {
                                itemFinance = (Dictionary<string, object>)vlstt.Value;
                                lstItem.Add(itemFinance);
                            }
                            // Each item with a positive debit looks up the counter row for its
                            // GLAccount with PosisiAkun "D", and a positive credit uses "C". Every
                            // successful lookup overwrites GenTransactionNo, so the last numbered
                            // item decides the result.
                            foreach (Dictionary<string, object> m in lstItem)
                            {
                                // When an item lacks GLAccountID, the account from the previous
                                // item is reused.
                                if (m.ContainsKey("GLAccountID"))
                                {
                                    GLAccountID = m["GLAccountID"].ToString();
                                }
                                if (m.ContainsKey("AmountDebet"))
                                {
                                    if (Convert.ToDecimal(m["AmountDebet"].ToString()) > 0)
                                    {

                                        Dictionary<string, object> getParameterNumberVoucher = new Dictionary<string, object>();
                                        wc.Clear();
                                        wc.Add(new WhereClause
                                        {
                                            FieldName = "GLAccount",
                                            Operator = WhereClauseOperator.Equal,
                                            TargetValue = GLAccountID
                                        });
                                        wc.Add(new WhereClause
                                        {
                                            FieldName = "PosisiAkun",
                                            Operator = WhereClauseOperator.Equal,
                                            TargetValue = "D"
                                        });
                                        getParameterNumberVoucher = this.db.GetData("PARAMETERNOVOUCHER", wc).FirstOrDefault();
                                        // When no counter row exists for the debit side, continue
                                        // skips the rest of this item, including its credit check.
                                        if (getParameterNumberVoucher != null)
                                        {
                                            if (getParameterNumberVoucher.Count() > 0)
                                            {
                                                // If the counter's stored year and period are both
                                                // empty, LastID is continued as is. If they equal
                                                // the document's year and period, LastID also
                                                // continues. Otherwise numbering restarts from
                                                // "00000", so the first number in a new period is
                                                // "00001".
                                                if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) != "")
                                                {
                                                    if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) == (FiscalYear + FiscalPeriod))
                                                    {
                                                        LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                    }
                                                    else
                                                    {
                                                        LastIDStr = "00000";
                                                    }
                                                }
                                                else
                                                {
                                                    LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                }
                                                JournalCode = getParameterNumberVoucher["Kode"].ToString();
                                                addingZero = "";
                                                // The zero string is as long as LastIDStr. It is
                                                // used to left-pad the incremented value back to the
                                                // same width.
                                                for (int k = 0; k < LastIDStr.Length; k++)
                                                {
                                                    addingZero = addingZero + "0";
                                                }
                                                // For example, LastID "00041" becomes "00042". When
                                                // the increment adds a digit, the width grows, so
                                                // "99999" gives "100000". long.Parse throws on a
                                                // non-numeric LastID, which leads to the catch and a
                                                // rollback.
                                                long lastIDTrans = long.Parse(LastIDStr) + 1;
                                                addingZeroL = lastIDTrans.ToString();
                                                addingZeroL = addingZero.Substring(0, Math.Max(0, addingZero.Length - addingZeroL.Length)) + "" + addingZeroL;
                                                LastIDStr = addingZeroL;
                                                // The number is built from Kode, the characters at
                                                // index 2 and 3 of FiscalYear, the fiscal period and
                                                // the padded counter. For example, Kode "KX" with
                                                // period "07" and counter "00043" gives "KX", then
                                                // the two year characters, then "0700043". A
                                                // FiscalYear shorter than four characters throws.
                                                GenTransactionNo = JournalCode + FiscalYear.Substring(2, 2) + FiscalPeriod + LastIDStr;
                                            }
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                }
                                // The credit side repeats the debit logic with PosisiAkun "C". It
                                // runs second, so an item with both amounts positive ends up
                                // numbered from the credit counter.
                                if (m.ContainsKey("AmountCredit"))
                                {
                                    if (Convert.ToDecimal(m["AmountCredit"].ToString()) > 0)
                                    {
                                        Dictionary<string, object> getParameterNumberVoucher = new Dictionary<string, object>();
                                        wc.Clear();
                                        wc.Add(new WhereClause
                                        {
                                            FieldName = "GLAccount",
                                            Operator = WhereClauseOperator.Equal,
                                            TargetValue = GLAccountID
                                        });
                                        wc.Add(new WhereClause
                                        {
                                            FieldName = "PosisiAkun",
                                            Operator = WhereClauseOperator.Equal,
                                            TargetValue = "C"
                                        });
                                        getParameterNumberVoucher = this.db.GetData("PARAMETERNOVOUCHER", wc).FirstOrDefault();
                                        if (getParameterNumberVoucher != null)
                                        {
                                            if (getParameterNumberVoucher.Count() > 0)
                                            {
                                                if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) != "")
                                                {
                                                    if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) == (FiscalYear + FiscalPeriod))
                                                    {
                                                        LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                    }
                                                    else
                                                    {
                                                        LastIDStr = "00000";
                                                    }
                                                }
                                                else
                                                {
                                                    LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                }
                                                JournalCode = getParameterNumberVoucher["Kode"].ToString();
                                                addingZero = "";
                                                for (int k = 0; k < LastIDStr.Length; k++)
                                                {
                                                    addingZero = addingZero + "0";
                                                }
                                                long lastIDTrans = long.Parse(LastIDStr) + 1;
                                                addingZeroL = lastIDTrans.ToString();
                                                addingZeroL = addingZero.Substring(0, Math.Max(0, addingZero.Length - addingZeroL.Length)) + "" + addingZeroL;
                                                LastIDStr = addingZeroL;
                                                GenTransactionNo = JournalCode + FiscalYear.Substring(2, 2) + FiscalPeriod + LastIDStr;
                                            }
                                        }
                                        else
                                        {
                                            // A missing credit-side counter row skips to the next
                                            // item, keeping any number already produced by earlier
                                            // items.
                                            continue;
                                        }

                                    }
                                }

                            }
                            // When no item produced a number, a fallback counter is chosen by
                            // TransTypeRef. "PUR" uses the row with Kode "PJ", and anything else
                            // uses Kode "GJ". The same period check, increment and padding apply.
                            if (GenTransactionNo == "")
                            {
                                if (TransTypeRef == "PUR")
                                {
                                    Dictionary<string, object> getParameterNumberVoucher = new Dictionary<string, object>();
                                    wc.Clear();
                                    wc.Add(new WhereClause
                                    {
                                        FieldName = "Kode",
                                        Operator = WhereClauseOperator.Equal,
                                        TargetValue = "PJ"
                                    });
                                    // If the fallback row is missing, GenTransactionNo stays
                                    // empty, and that empty value is still written as ExternalID
                                    // below.
                                    getParameterNumberVoucher = this.db.GetData("PARAMETERNOVOUCHER", wc).FirstOrDefault();
                                    if (getParameterNumberVoucher != null)
                                    {
                                        if (getParameterNumberVoucher.Count() > 0)
                                        {
                                            if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) != "")
                                            {
                                                if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) == (FiscalYear + FiscalPeriod))
                                                {
                                                    LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                }
                                                else
                                                {
                                                    LastIDStr = "00000";
                                                }
                                            }
                                            else
                                            {
                                                LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                            }
                                            JournalCode = getParameterNumberVoucher["Kode"].ToString();
                                            for (int k = 0; k < LastIDStr.ToString().Length; k++)
                                            {
                                                addingZero = addingZero + "0";
                                            }
                                            long lastIDTrans = long.Parse(LastIDStr) + 1;
                                            addingZeroL = lastIDTrans.ToString();
                                            addingZeroL = addingZero.Substring(0, Math.Max(0, addingZero.Length - addingZeroL.Length)) + "" + addingZeroL;
                                            LastIDStr = addingZeroL;
                                            GenTransactionNo = JournalCode + FiscalYear.Substring(2, 2) + FiscalPeriod + LastIDStr;
                                        }
                                    }
                                }
                                else
                                {
                                    Dictionary<string, object> getParameterNumberVoucher = new Dictionary<string, object>();
                                    wc.Clear();
                                    wc.Add(new WhereClause
                                    {
                                        FieldName = "Kode",
                                        Operator = WhereClauseOperator.Equal,
                                        TargetValue = "GJ"
                                    });
                                    getParameterNumberVoucher = this.db.GetData("PARAMETERNOVOUCHER", wc).FirstOrDefault();
                                    if (getParameterNumberVoucher != null)
                                    {
                                        if (getParameterNumberVoucher.Count() > 0)
                                        {
                                            if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) != "")
                                            {
                                                if ((getParameterNumberVoucher["FiscalYear"].ToString() + getParameterNumberVoucher["FiscalPeriod"].ToString()) == (FiscalYear + FiscalPeriod))
                                                {
                                                    LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                                }
                                                else
                                                {
                                                    LastIDStr = "00000";
                                                }
                                            }
                                            else
                                            {
                                                LastIDStr = getParameterNumberVoucher["LastID"].ToString();
                                            }
                                            JournalCode = getParameterNumberVoucher["Kode"].ToString();
                                            for (int k = 0; k < LastIDStr.Length; k++)
                                            {
                                                addingZero = addingZero + "0";
                                            }
                                            long lastIDTrans = long.Parse(LastIDStr) + 1;
                                            addingZeroL = lastIDTrans.ToString();
                                            addingZeroL = addingZero.Substring(0, Math.Max(0, addingZero.Length - addingZeroL.Length)) + "" + addingZeroL;
                                            LastIDStr = addingZeroL;
                                            GenTransactionNo = JournalCode + FiscalYear.Substring(2, 2) + FiscalPeriod + LastIDStr;
                                        }
                                    }
                                }
                            }

                            // ExternalID is written whenever detail had entries, whether or not a
                            // number was produced.
                            List<SolreraDataField> udfields = new List<SolreraDataField>();

                            udfields.Add(new SolreraDataField
                            {
                                FieldName = "ExternalID",
                                FieldDataType = DataType.String,
                                DataValue = GenTransactionNo
                            });

                            List<WhereClause> wcf = new List<WhereClause>();
                            wcf.Add(new WhereClause
                            {
                                FieldName = "DocNo",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = Docno
                            });
                            // The header row is matched by the DocNo from the incoming header, as
                            // read above.
                            this.db.UpdateData("PTRFINANCEHEAD", udfields, wcf);

                            // The counter row is advanced to the LastID just used and stamped with
                            // the document's year and period. The next document in the same period
                            // therefore continues from here, and the next document in a different
                            // period restarts at "00000".
                            List<SolreraDataField> mdfJournal = new List<SolreraDataField>();
                            mdfJournal.Add(new SolreraDataField
                            {
                                FieldName = "LastID",
                                FieldDataType = DataType.String,
                                DataValue = LastIDStr
                            });
                            mdfJournal.Add(new SolreraDataField
                            {
                                FieldName = "FiscalPeriod",
                                FieldDataType = DataType.String,
                                DataValue = FiscalPeriod
                            });
                            mdfJournal.Add(new SolreraDataField
                            {
                                FieldName = "FiscalYear",
                                FieldDataType = DataType.String,
                                DataValue = FiscalYear
                            });
                            List<WhereClause> wcfJournal = new List<WhereClause>();
                            wcfJournal.Add(new WhereClause
                            {
                                FieldName = "Kode",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = JournalCode
                            });
                            // The counter row is matched only by Kode, taken from the last row
                            // used to build the number.
                            this.db.UpdateData("PARAMETERNOVOUCHER", mdfJournal, wcfJournal);
                        }
                    }
                    #endregion
                    
                    // Simulation goes through every write and hook, then discards them all. docNo
                    // and errorMessage are still returned to the caller.
                    if (simulate)
                        (this.db as DatabaseBase).Database.RollBackTransaction();
                    else
                        (this.db as DatabaseBase).Database.CommitTransaction();
                    
                }
            }
            catch (Exception ex)
            {
                // An earlier non-empty warningerror takes priority over the exception's own
                // message in the reported error.
                if (warningerror == "")
                {
                    warningerror = ex.Message;
                }
                // Any exception, from hooks in the post loop's conversions, saves, posting or
                // numbering, ends as message 000005 and undoes the transaction before finally
                // closes it.
                errorMessage = GetMessage.GetMessageWithParam("000005", "EN", warningerror);
                (this.db as DatabaseBase).Database.RollBackTransaction();
            }
            finally
            {
                (this.db as DatabaseBase).Database.CloseTransaction();
            }
        }
    }
}

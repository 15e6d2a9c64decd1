/*
 * Builds a RefDoc (a header dictionary and a list of item dictionaries) that prefills a new
 * document of one transaction and document type from an existing document docNo of a referenced
 * type. GetReferenceDocNew first resolves table names from PCMBSTRANSHEADER and PCMBSDOCREFITEM.
 * It then reads the referenced header row and a filtered set of its item rows, and copies values
 * across using PCMBSDOCREFITEM rows that pair a target field (ItemField) with a source field
 * (ItemFieldRef). Some branches rework finance amounts (reversal, open remainder, tax lines),
 * split production receipts into a produced line and a shortfall line, or replace goods-issue
 * quantities with outstanding request balances. One WhereClause list is cleared and refilled
 * before each GetData call, so each query sees only the conditions added just before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Service.Data.Contract;
using SoldeVex.PriveBex.Core.Application.Message;
using System.Globalization;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Returns the prefilled document for docNo. transType and docType describe the document
        /// being created, transTypeRef and docTypeRef the referenced one, and tableItem names the
        /// item table of the new document, which is matched against PCMBSDOCREFITEM.TableItem in
        /// every item mapping. When no referenced item table can be resolved, Items comes back
        /// empty.
        /// </summary>
        public RefDoc GetReferenceDocNew(string transType, string docType, string transTypeRef, string docTypeRef, string docNo, string tableItem)
        {
            // Header and Items are created up front, so callers get non-null collections even when
            // no source rows are found.
            RefDoc refDoc = new RefDoc();
            refDoc.Header = new Dictionary<string, object>();
            refDoc.Items = new List<Dictionary<string, object>>();

            // Holds the referenced document's header row. It stays an empty dictionary when no
            // header table is configured or no row matches, so every ContainsKey check below
            // simply skips its field.
            Dictionary<string, object> refHeader = new Dictionary<string, object>();

            // Collects the referenced document's item rows that pass the case-specific filters
            // below; every item-building branch iterates it.
            List<Dictionary<string, object>> dtSO = new List<Dictionary<string, object>>();

            // tableSrc becomes the header table of transType, tableDest the header table of
            // transTypeRef, and tableItemSrc the referenced item table taken from
            // PCMBSDOCREFITEM.TableItemRef.
            string tableSrc = string.Empty;
            string tableDest = string.Empty;
            string tableItemDest = string.Empty;
            string tableItemSrc = string.Empty;
            // Sum of NetAmount over the referenced sales or purchase lines, set only in the
            // FIN-to-SLS and FIN-to-PUR loads. It stays 0 otherwise, yet outside the
            // PROD-from-SORD case it is still written to the header as TotSalesRef.
            decimal amtSalesSrc = 0;
            // Running invoiced total and remaining balance, updated for each source line in the
            // FIN-to-SLS/PUR item loop.
            decimal totalAmountInvoice = 0;
            decimal balanceAmount = 0;
            // Taken from the first sales or purchase line. It selects the tax calculation later,
            // and any value other than "1" or "2" adds no tax line.
            string taxType = "";

            // Every query below reuses this list. Each block calls Clear before adding its own
            // conditions; without it, the previous query's conditions would be combined into the
            // next one.
            List<WhereClause> whereTable = new List<WhereClause>();
            #region TableName
            whereTable.Add(new WhereClause()
            {
                FieldName = "TransType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = transType
            });
            // Only the first matching row is used; with no row, tableSrc stays empty.
            var dtTransHeader = db.GetData("PCMBSTRANSHEADER", whereTable).FirstOrDefault();
            if (dtTransHeader != null)
            {
                tableSrc = dtTransHeader["TableName"].ToString();
            }
            whereTable.Clear();
            whereTable.Add(new WhereClause()
            {
                FieldName = "TransType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = transTypeRef
            });
            // Same lookup for the referenced type. tableDest is the table the referenced header
            // row is read from.
            var dtTransHeaderRef = db.GetData("PCMBSTRANSHEADER", whereTable).FirstOrDefault();
            if (dtTransHeaderRef != null)
            {
                tableDest = dtTransHeaderRef["TableName"].ToString();
            }
            //Table item destination
            whereTable.Clear();
            whereTable.Add(new WhereClause()
            {
                FieldName = "TransType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = transType
            });
            whereTable.Add(new WhereClause()
            {
                FieldName = "Sequence",
                Operator = WhereClauseOperator.Equal,
                TargetValue = "1"
            });
            var dtTransList = db.GetData("PCMBSTRANSLIST", whereTable).FirstOrDefault();
            if (dtTransList != null)
            {
                tableItemDest = dtTransList["TableName"].ToString();
            }
            //Table item source
            whereTable.Clear();
            whereTable.Add(new WhereClause()
            {
                FieldName = "TransType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = transType
            });
            whereTable.Add(new WhereClause()
            {
                FieldName = "DocType",
                Operator = WhereClauseOperator.Equal,
                TargetValue = docType
            });
            whereTable.Add(new WhereClause()
            {
                FieldName = "TransTypeRef",
                Operator = WhereClauseOperator.Equal,
                TargetValue = transTypeRef
            });
            whereTable.Add(new WhereClause()
            {
                FieldName = "DocTypeRef",
                Operator = WhereClauseOperator.Equal,
                TargetValue = docTypeRef
            });
            whereTable.Add(new WhereClause()
            {
                FieldName = "TableItem",
                Operator = WhereClauseOperator.Equal,
                TargetValue = tableItem
            });
            // Matching on all five keys yields the referenced item table. If nothing matches,
            // tableItemSrc stays empty, no source lines are loaded and Items comes back empty.
            var dtDocRefItem = db.GetData("PCMBSDOCREFITEM", whereTable).FirstOrDefault();
            if (dtDocRefItem != null)
            {
                tableItemSrc = dtDocRefItem["TableItemRef"].ToString();
            }
            if (!string.IsNullOrWhiteSpace(tableDest))
            {
                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocNo",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docNo
                });
                // The ?? keeps the empty dictionary when docNo has no row in the referenced header
                // table.
                refHeader = db.GetData(tableDest, whereTable).FirstOrDefault() ?? refHeader;
            }
            #endregion
            // From here on tableItemDest equals the caller's tableItem, and every item mapping
            // lookup uses it as TableItem.
            tableItemDest = tableItem;
            // The load filter depends on the pair of types, and the branches are tested in order.
            // The FIN cases test transType and transTypeRef, so they take precedence over the
            // later cases, which test docType and docTypeRef.
            if (!string.IsNullOrWhiteSpace(tableItemSrc))
            {
                // FIN from FIN: lines whose ItemStatus is "2" are left out. The ItemStatus of each
                // remaining line later decides whether its amounts are reversed or reduced to the
                // open remainder.
                if (transType == "FIN" && transTypeRef == "FIN")
                {
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "ItemStatus",
                        Operator = WhereClauseOperator.NotEqual,
                        TargetValue = "2"
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                }
                else if (transType == "FIN" && transTypeRef == "SLS")
                {
                    // FIN from SLS: every line of docNo is taken from the referenced item table.
                    // PTRSALESITEMS is then read by the same DocNo to get the tax type and the
                    // NetAmount total.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    var result = db.GetData("PTRSALESITEMS", whereTable).ToList();
                    if (result != null)
                    {
                        // Only the first row's TaxType is used; later rows are not consulted.
                        taxType = result.FirstOrDefault()["TaxType"].ToString();
                    }
                    // Example: NetAmount values "600" and "400" give amtSalesSrc 1000. That value
                    // becomes TotSalesRef and the starting point of BalanceRef.
                    amtSalesSrc = result.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if(transType == "FIN" && transTypeRef == "PUR")
                {
                    // FIN from PUR mirrors the sales case, with PTRPURCHITEM supplying the tax
                    // type and the NetAmount total.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    var result = db.GetData("PTRPURCHITEM", whereTable).ToList();
                    if (result != null)
                    {
                        taxType = result.FirstOrDefault()["TaxType"].ToString();
                    }
                    amtSalesSrc = result.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if(docType == "GICU" && docTypeRef == "SORD") {
                    // GICU from SORD: only lines with ItemStatus "1" are copied.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "ItemStatus",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "1"
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                }
                else if (docType == "GINT" && docTypeRef == "SORD")
                {
                    // GINT from SORD: only warehouse "0001" lines whose QtyPurchase is "0" are
                    // loaded. Their quantities are replaced further down by balances read from
                    // CMDSRV0004 rows with a nonzero QtyPurchase.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "Warehouse",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "0001"
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "QtyPurchase",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "0"
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();

                }
                else if (docType == "PO" && docTypeRef == "SORD")
                {
                    // PO from SORD chooses its filter by the configured item table. For any table
                    // other than these two, dtSO stays empty and no items are returned.
                    if (tableItemSrc == "PTRALLOCATION")
                    {
                        // From PTRALLOCATION: only lines with IsProductionPurchase "0002" and
                        // ItemStatus "0".
                        whereTable.Clear();
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "DocNo",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = docNo
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "IsProductionPurchase",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "0002"
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "ItemStatus",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "0"
                        });
                        dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                    }else if (tableItemSrc == "CMDSRV0004")
                    {
                        // From CMDSRV0004: only warehouse "0001" lines with a nonzero QtyPurchase,
                        // the opposite QtyPurchase test from the GINT load.
                        whereTable.Clear();
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "DocNo",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = docNo
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "Warehouse",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "0001"
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "QtyPurchase",
                            Operator = WhereClauseOperator.NotEqual,
                            TargetValue = "0"
                        });
                        dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                    }
                }else if (docType == "PROD" && docTypeRef == "SORD")
                {
                    // PROD from SORD: lines with IsProductionPurchase "0001" and ItemStatus "0".
                    // The first of these lines also supplies MaterialID and Quantity to the header
                    // below.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "IsProductionPurchase",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "0001"
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "ItemStatus",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = "0"
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                }
                else
                {
                    // Any other pair copies every line of docNo with no further filter.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocNo",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docNo
                    });
                    dtSO = db.GetData(tableItemSrc, whereTable).ToList();
                }
            }
            // Table Header
            if(docType == "PROD" && docTypeRef == "SORD"){
                    // PROD-from-SORD header: mapping rows are matched on TableItem = tableSrc
                    // without a TableItemRef condition. MaterialID and Quantity come from the
                    // first source line instead of the referenced header. TransTypeRef and
                    // TotSalesRef are not set in this case.
                    whereTable.Clear();
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "TransType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = transType
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocType",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docType
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "TransTypeRef",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = transTypeRef
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "DocTypeRef",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = docTypeRef
                    });
                    whereTable.Add(new WhereClause()
                    {
                        FieldName = "TableItem",
                        Operator = WhereClauseOperator.Equal,
                        TargetValue = tableSrc
                    });
                    var dtDefValHeader = db.GetData("PCMBSDOCREFITEM", whereTable); 
                    foreach (var item in dtDefValHeader)
                    {
                        string kField = item["ItemField"].ToString();
                        string kFieldRef = item["ItemFieldRef"].ToString();

                        if (kField == "MaterialID")
                        {
                            // With no source lines, the null-conditional chain stores null in the
                            // header instead of throwing.
                            refDoc.Header[kField] = dtSO.FirstOrDefault()?[kField].ToString();
                        }
                        else if (kField == "Quantity")
                        {
                            // The header Quantity is the first source line's StockAllocation, not
                            // its Quantity column.
                            refDoc.Header[kField] = dtSO.FirstOrDefault()?["StockAllocation"].ToString();
                        }
                        else if (refHeader.ContainsKey(kFieldRef))
                        {
                            // Other fields come from the referenced header and are skipped when
                            // that row lacks the ItemFieldRef column. The indexer overwrites
                            // existing keys, so a later mapping row for the same ItemField wins.
                            refDoc.Header[kField] = refHeader[kFieldRef].ToString();
                        }
                    }
            }
            else
            {
                // All other cases: header mapping rows must match both header tables, with
                // TableItem = tableSrc and TableItemRef = tableDest.
                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItem",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableSrc
                });
                 whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItemRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableDest
                });
                var dtDefValHeader = db.GetData("PCMBSDOCREFITEM", whereTable);
                foreach (var item in dtDefValHeader)
                {
                    string kField = item["ItemField"].ToString();
                    string kFieldRef = item["ItemFieldRef"].ToString();

                    if (refHeader.ContainsKey(kFieldRef))
                    {
                        // Values are stored as strings, whatever their type in the referenced row.
                        refDoc.Header[kField] = refHeader[kFieldRef].ToString();
                    }
                }
                // Both keys are set even when no mapping rows match. TotSalesRef is a decimal, 0
                // unless a FIN-to-SLS/PUR load ran.
                refDoc.Header["TransTypeRef"] = transTypeRef;
                refDoc.Header["TotSalesRef"] = amtSalesSrc;
            }
            // Item building: the transType FIN test comes first, so a FIN document never reaches
            // the RCSP, GINT or generic branches. With FIN and a transTypeRef other than FIN, SLS
            // or PUR, the loop maps fields but adds no item.
            if (transType == "FIN")
            {
                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItem",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemDest
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItemRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemSrc
                });
                // Item mapping rows pair the new item table with the referenced item table. They
                // are fetched before the loop and applied to every source line.
                var dtDefValItem = db.GetData("PCMBSDOCREFITEM", whereTable);

                foreach (var drSO in dtSO)
                {
                    // Each source line becomes a new dictionary. Dictionary.Add throws if two
                    // mapping rows give the same ItemField.
                    Dictionary<string, object> newItem = new Dictionary<string, object>();
                    foreach (var itemDef in dtDefValItem)
                    {
                        string kField = itemDef["ItemField"].ToString();
                        string kFieldRef = itemDef["ItemFieldRef"].ToString();
                        if (drSO.ContainsKey(kFieldRef))
                        {
                            newItem.Add(kField, drSO[kFieldRef].ToString());
                        }
                    }
                    // DocNo and DocItemID are blanked, so the new line carries no number or line
                    // ID from the referenced document.
                    newItem["DocNo"] = "";
                    newItem["DocItemID"] = "";
                    // This branch needs the mapping to produce ItemStatus, RefDocID, DocItemRef,
                    // AmountDebet and AmountCredit; a missing key makes the dictionary indexer
                    // throw KeyNotFoundException.
                    if (transType == "FIN" && transTypeRef == "FIN")
                    {
                        string itemStatus = newItem["ItemStatus"].ToString();
                        string docRev = newItem["RefDocID"].ToString();
                        string docItemRev = newItem["DocItemRef"].ToString();
                        decimal totalDebet = 0, totalKredit = 0;
                        decimal debitPR = 0, kreditPR = 0, amountClosing = 0;
                        // Blank amounts count as 0. Non-blank ones go through Convert.ToDecimal
                        // under the current culture.
                        debitPR = !string.IsNullOrWhiteSpace(newItem["AmountDebet"].ToString()) ? Convert.ToDecimal(newItem["AmountDebet"].ToString()) : 0;
                        kreditPR = !string.IsNullOrWhiteSpace(newItem["AmountCredit"].ToString()) ? Convert.ToDecimal(newItem["AmountCredit"].ToString()) : 0;
                        // Status "0": debit and credit are swapped, in both transaction and
                        // company currency. Example: AmountDebet 500 and AmountCredit 0 become
                        // AmountCredit 500 and AmountDebet 0.
                        if (itemStatus == "0")
                        {
                            newItem["AmountCredit"] = debitPR;
                            newItem["AmountCreditCompCurr"] = debitPR;
                            newItem["AmountDebet"] = kreditPR;
                            newItem["AmountDebetCompCurr"] = kreditPR;
                        }
                        else if (itemStatus == "1")
                        {
                            // Status "1": the open remainder is found by totalling every line in
                            // the referenced item table that points to the same RefDocID and
                            // DocItemRef.
                            whereTable.Clear();
                            whereTable.Add(new WhereClause()
                            {
                                FieldName = "RefDocID",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = docRev
                            });
                            whereTable.Add(new WhereClause()
                            {
                                FieldName = "DocItemRef",
                                Operator = WhereClauseOperator.Equal,
                                TargetValue = docItemRev
                            });
                            var dtList = db.GetData(tableItemSrc, whereTable);
                            if (dtList != null)
                            {
                                foreach (var item in dtList)
                                {
                                    totalDebet += !string.IsNullOrWhiteSpace(item["AmountDebet"].ToString()) ? Convert.ToDecimal(item["AmountDebet"].ToString()) : 0;
                                    totalKredit += !string.IsNullOrWhiteSpace(item["AmountCredit"].ToString()) ? Convert.ToDecimal(item["AmountCredit"].ToString()) : 0;
                                }
                                // A credit-only line keeps its side but is reduced to what is
                                // still open. Example: AmountCredit 1000 with referencing lines
                                // totalling 400 credit gives 600. If those lines total more than
                                // 1000, the mapped amount stays as it was.
                                if (debitPR == 0)
                                {
                                    if (totalKredit <= kreditPR)
                                    {
                                        amountClosing = kreditPR - totalKredit;
                                        newItem["AmountCredit"] = amountClosing;
                                        newItem["AmountCreditCompCurr"] = amountClosing;
                                    }
                                }
                                // A debit-only line is handled the same way on the debit side. A
                                // line with both amounts nonzero skips both tests and keeps its
                                // mapped amounts.
                                if (kreditPR == 0)
                                {
                                    if (totalDebet <= debitPR)
                                    {
                                        amountClosing = debitPR - totalDebet;
                                        newItem["AmountDebet"] = amountClosing;
                                        newItem["AmountDebetCompCurr"] = amountClosing;
                                    }
                                }
                            }
                        }
                        // Every FIN-to-FIN line gets ItemStatus "2", RefType "01", DocStatus "9"
                        // and the referenced types, whatever its original status.
                        newItem["ItemStatus"] = "2";
                        newItem["RefType"] = "01";
                        newItem["RefDocTr"] = transTypeRef;
                        newItem["RefDocTy"] = docTypeRef;
                        newItem["DocStatus"] = "9";
                        refDoc.Items.Add(newItem);
                    }
                    else if (transType == "FIN" && (transTypeRef == "SLS" || transTypeRef == "PUR"))
                    {
                        // Only lines with Status "1" add their Amount to the invoiced total.
                        if (drSO["Status"].ToString() == "1")
                        {
                            totalAmountInvoice += !string.IsNullOrWhiteSpace(drSO["Amount"].ToString()) ? Convert.ToDecimal(drSO["Amount"].ToString()) : 0;
                        }
                        // Both header values are rewritten for every line, so after the loop they
                        // hold the totals over all lines. Example: amtSalesSrc 1000 and Status-1
                        // amounts 300 and 200 give TotInvoiceRef 500 and BalanceRef 500.
                        balanceAmount = amtSalesSrc - totalAmountInvoice;
                        refDoc.Header["TotInvoiceRef"] = totalAmountInvoice;
                        refDoc.Header["BalanceRef"] = balanceAmount;

                        whereTable.Clear();
                        // The default-account table is read with an empty condition list, once per
                        // source line. The first row flagged TAX gives the tax account, and the
                        // first row with any other Flag gives lstMapDefAccCustomerSup. Both rows
                        // must exist, since they are indexed below without a null check.
                        var defaultAcc = db.GetData("PCMFILODEFAULTACCREF", whereTable).ToList();
                        var lstMapDefAccTax = defaultAcc.Where(a => a["Flag"].ToString() == "TAX").Select(a => a).FirstOrDefault();
                        var lstMapDefAccCustomerSup = defaultAcc.Where(a => a["Flag"].ToString() != "TAX").Select(a => a).FirstOrDefault();
                        decimal taxAmt = 0;
                        decimal salesAmt = 0;
                        salesAmt = !string.IsNullOrWhiteSpace(drSO["Amount"].ToString()) ? Convert.ToDecimal(drSO["Amount"].ToString()) : 0;

                        // The extra tax line. It points back to the referenced document and to the
                        // source line through RefDocID and DocItemRef, and is added only when
                        // taxType is "1" or "2".
                        Dictionary<string, object> newDataDefAcc1 = new Dictionary<string, object>();
                        newDataDefAcc1["DocNo"] = "";
                        newDataDefAcc1["DocItemID"] = "";
                        newDataDefAcc1["ItemStatus"] = "0";
                        newDataDefAcc1["RefType"] = "01";
                        newDataDefAcc1["RefDocID"] = docNo;
                        newDataDefAcc1["DocItemRef"] = drSO["DocItemID"].ToString();
                        newDataDefAcc1["RefDocTr"] = transTypeRef;
                        newDataDefAcc1["RefDocTy"] = docTypeRef;
                        string kAmountDC = string.Empty;
                        string kAmountDCCC = string.Empty;
                        string kAmountDCrev = string.Empty;
                        string kAmountDCCCrev = string.Empty;
                        // DebitKredit "K" puts the account's amount in the credit columns and
                        // marks the debit columns as opposite; any other value does the reverse.
                        // The same choice is made separately for the tax account.
                        if (lstMapDefAccCustomerSup["DebitKredit"].ToString() == "K")
                        {
                            kAmountDC = "AmountCredit";
                            kAmountDCCC = "AmountCreditCompCurr";
                            kAmountDCrev = "AmountDebet";
                            kAmountDCCCrev = "AmountDebetCompCurr";
                        }
                        else
                        {
                            kAmountDC = "AmountDebet";
                            kAmountDCCC = "AmountDebetCompCurr";
                            kAmountDCrev = "AmountCredit";
                            kAmountDCCCrev = "AmountCreditCompCurr";
                        }
                        string kAmountDCTax = string.Empty;
                        string kAmountDCCCTax = string.Empty;
                        string kAmountDCrevTax = string.Empty;
                        string kAmountDCCCrevTax = string.Empty;
                        if (lstMapDefAccTax["DebitKredit"].ToString() == "K")
                        {
                            kAmountDCTax = "AmountCredit";
                            kAmountDCCCTax = "AmountCreditCompCurr";
                            kAmountDCrevTax = "AmountDebet";
                            kAmountDCCCrevTax = "AmountDebetCompCurr";
                        }
                        else
                        {
                            kAmountDCTax = "AmountDebet";
                            kAmountDCCCTax = "AmountDebetCompCurr";
                            kAmountDCrevTax = "AmountCredit";
                            kAmountDCCCrevTax = "AmountCreditCompCurr";
                        }
                        // Tax type "1": the line Amount is divided by 1.1, rounded to whole units,
                        // and the tax is the difference. Example: 11000 gives 10000 and tax 1000,
                        // while 1050 gives 954.545… rounded to 955 and tax 95. The main line keeps
                        // its mapped amount; only its opposite-side columns are zeroed.
                        if (taxType == "1")
                        {
                            // Parsing with en-US keeps the dot as the decimal separator whatever
                            // the server's culture is.
                            decimal vatPercent = Decimal.Parse("1.1", CultureInfo.CreateSpecificCulture("en-US"));
                            decimal tempSalesAmt = salesAmt / vatPercent;
                            // Math.Round without a mode rounds exact halves to the even neighbour,
                            // so 2.5 becomes 2.
                            tempSalesAmt = Math.Round(tempSalesAmt, 0);
                            taxAmt = salesAmt - tempSalesAmt;
                            newDataDefAcc1["GLAccountID"] = lstMapDefAccTax["AccountID"].ToString();
                            newDataDefAcc1["AccountGroup"] = lstMapDefAccTax["AccountClass"].ToString();
                            newDataDefAcc1[kAmountDCTax] = taxAmt;
                            newDataDefAcc1[kAmountDCCCTax] = taxAmt;
                            newDataDefAcc1[kAmountDCrevTax] = "0";
                            newDataDefAcc1[kAmountDCCCrevTax] = "0";

                            newItem[kAmountDCrev] = "0";
                            newItem[kAmountDCCCrev] = "0";
                            // The tax line is added before its main line, so each source line
                            // yields the tax line followed by the main line.
                            refDoc.Items.Add(newDataDefAcc1);
                        }
                        else if(taxType == "2"){
                            // Tax type "2": tax is Amount × 0.1 rounded to whole units, and the
                            // main line's amount becomes Amount plus tax on its own side. Example:
                            // Amount 10000 gives tax 1000 and a main-line amount of 11000.
                            decimal vatPercent = Decimal.Parse("0.1", CultureInfo.CreateSpecificCulture("en-US"));
                            taxAmt = salesAmt * vatPercent;
                            taxAmt = Math.Round(taxAmt, 0);
                            newDataDefAcc1["GLAccountID"] = lstMapDefAccTax["AccountID"].ToString();
                            newDataDefAcc1["AccountGroup"] = lstMapDefAccTax["AccountClass"].ToString();
                            newDataDefAcc1[kAmountDCTax] = taxAmt;
                            newDataDefAcc1[kAmountDCCCTax] = taxAmt;
                            newDataDefAcc1[kAmountDCrevTax] = "0";
                            newDataDefAcc1[kAmountDCCCrevTax] = "0";
                            refDoc.Items.Add(newDataDefAcc1);

                            salesAmt = salesAmt + taxAmt;
                            newItem[kAmountDC] = salesAmt;
                            newItem[kAmountDCCC] = salesAmt;
                            newItem[kAmountDCrev] = "0";
                            newItem[kAmountDCCCrev] = "0";
                        }
                        // Whatever the tax type, the main line gets ItemStatus "2", RefType "01"
                        // and the account from the non-TAX default row.
                        newItem["ItemStatus"] = "2";
                        newItem["RefType"] = "01";
                        newItem["GLAccountID"] = lstMapDefAccCustomerSup["AccountID"].ToString();
                        newItem["AccountGroup"] = lstMapDefAccCustomerSup["AccountClass"].ToString();
                        refDoc.Items.Add(newItem);
                    }
                }
            }
            else if (docType == "RCSP" && docTypeRef == "PROD")
            {
                // RCSP from PROD: TargetQty and actQty are overwritten for each source line. The
                // shortfall below therefore uses values from the last line that had them.
                int TargetQty = 0;
                int actQty = 0;
                int qtyClose = 0;

                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItem",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemDest
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItemRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemSrc
                });
                // Same item mapping lookup as in the FIN branch, keyed on the new and the
                // referenced item tables.
                var dtDefValItem = db.GetData("PCMBSDOCREFITEM", whereTable);

                foreach (var drSO in dtSO)
                {
                    // ProductionQuantity is optional in the source row. Quantity is read without a
                    // key check and must exist.
                    bool containsKey = drSO.Any(item => item.Key == "ProductionQuantity");
                    if (containsKey)
                    {
                        if (drSO["ProductionQuantity"].ToString() != "")
                        {
                            TargetQty = Convert.ToInt32(drSO["ProductionQuantity"]);
                        }
                    }
                    if (drSO["Quantity"].ToString() != "")
                    {
                        actQty = Convert.ToInt32(drSO["Quantity"]);
                    }

                    Dictionary<string, object> newItem = new Dictionary<string, object>();
                    foreach (var itemDef in dtDefValItem)
                    {
                        string kField = itemDef["ItemField"].ToString();
                        string kFieldRef = itemDef["ItemFieldRef"].ToString();
                        if (drSO.ContainsKey(kFieldRef))
                        {
                            newItem.Add(kField, drSO[kFieldRef].ToString());
                        }
                    }
                    newItem["DocNo"] = "";
                    newItem["DocItemID"] = "";
                    // Each produced line gets DocItemRef "1" and inspection result "0004".
                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        newItem["DocItemRef"] = "1";
                    }
                    newItem["QualityInspectionResult"] = "0004";
                    refDoc.Items.Add(newItem);

                }
                // insert qty close item
                qtyClose = TargetQty - actQty;
                // A positive shortfall adds a second copy of every source line, with the shortfall
                // as Quantity and inspection result "0001". Example: ProductionQuantity 100 and
                // Quantity 80 give qtyClose 20. A zero or negative difference adds nothing.
                if (qtyClose > 0)
                {
                    foreach (var drSO in dtSO)
                    {
                        Dictionary<string, object> newItem = new Dictionary<string, object>();
                        foreach (var itemDef in dtDefValItem)
                        {
                            string kField = itemDef["ItemField"].ToString();
                            string kFieldRef = itemDef["ItemFieldRef"].ToString();
                            // The shortfall is applied only through a mapping row whose ItemField
                            // is Quantity.
                            if (kField == "Quantity")
                            {
                                newItem.Add(kField, qtyClose.ToString());
                            }
                            else if (drSO.ContainsKey(kFieldRef))
                            {
                                newItem.Add(kField, drSO[kFieldRef].ToString());
                            }
                        }
                        newItem["DocNo"] = "";
                        newItem["DocItemID"] = "";
                        if (docType == "RCSP" && docTypeRef == "PROD")
                        {
                            newItem["DocItemRef"] = "1";
                        }
                        newItem["QualityInspectionResult"] = "0001";
                        refDoc.Items.Add(newItem);

                    }
                }
            }
            else if (docType == "GINT" && docTypeRef == "SORD")
            {
                // GINT from SORD: each line's Quantity is replaced by the outstanding balance of
                // the matching CMDSRV0004 material request.
                int qtyReceived = 0;
                int requestQty = 0;
                int qtyBalance = 0;
                String materialID = "";

                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItem",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemDest
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItemRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemSrc
                });
                var dtDefValItem = db.GetData("PCMBSDOCREFITEM", whereTable);

                foreach (var drSO in dtSO)
                {
                    
                    // Lines with a blank MaterialID skip the lookup and keep their mapped
                    // quantity.
                    if (drSO["MaterialID"].ToString() != "")
                    {
                        materialID = drSO["MaterialID"].ToString();

                        whereTable.Clear();
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "DocNo",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = docNo
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "Warehouse",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = "0001"
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "QtyPurchase",
                            Operator = WhereClauseOperator.NotEqual,
                            TargetValue = "0"
                        });
                        whereTable.Add(new WhereClause()
                        {
                            FieldName = "MaterialRequired",
                            Operator = WhereClauseOperator.Equal,
                            TargetValue = materialID
                        });
                        // Only the first CMDSRV0004 row for the material is used. With no row, the
                        // null-conditional chain yields a null string, Convert.ToInt32 returns 0,
                        // and the balance becomes 0. Example: Quantity 50 and QtyReceive 30 give a
                        // balance of 20.
                        var dtSORequestMaterial = db.GetData("CMDSRV0004", whereTable).ToList();
                        requestQty = Convert.ToInt32(dtSORequestMaterial.FirstOrDefault()?["Quantity"].ToString());
                        qtyReceived = Convert.ToInt32(dtSORequestMaterial.FirstOrDefault()?["QtyReceive"].ToString());

                        qtyBalance = requestQty - qtyReceived;
                    }

                    Dictionary<string, object> newItem = new Dictionary<string, object>();
                    foreach (var itemDef in dtDefValItem)
                    {
                        string kField = itemDef["ItemField"].ToString();
                        string kFieldRef = itemDef["ItemFieldRef"].ToString();
                        // The balance replaces Quantity only for lines with a MaterialID, so a
                        // qtyBalance left over from an earlier line is never used here.
                        if (kField == "Quantity" && drSO["MaterialID"].ToString() != "")
                        {
                            newItem.Add(kField, qtyBalance.ToString());
                        }
                        else if (drSO.ContainsKey(kFieldRef))
                        {
                            newItem.Add(kField, drSO[kFieldRef].ToString());
                        }
                    }
                    newItem["DocNo"] = "";
                    newItem["DocItemID"] = "";
                    // Every goods-issue line gets inspection result "0001". DocItemRef comes only
                    // from the mapping.
                    newItem["QualityInspectionResult"] = "0001";
                    refDoc.Items.Add(newItem);

                }
            }
            else
            {
                // All remaining pairs get a plain field-by-field copy, using the same item mapping
                // lookup.
                whereTable.Clear();
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocType",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docType
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TransTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = transTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "DocTypeRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = docTypeRef
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItem",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemDest
                });
                whereTable.Add(new WhereClause()
                {
                    FieldName = "TableItemRef",
                    Operator = WhereClauseOperator.Equal,
                    TargetValue = tableItemSrc
                });
                var dtDefValItem = db.GetData("PCMBSDOCREFITEM", whereTable);

                foreach (var drSO in dtSO)
                {
                    Dictionary<string, object> newItem = new Dictionary<string, object>();
                    foreach (var itemDef in dtDefValItem)
                    {
                        string kField = itemDef["ItemField"].ToString();
                        string kFieldRef = itemDef["ItemFieldRef"].ToString();
                        // QualityInspectionResult is never copied from the source. For RCSP from
                        // PO it is set to "0004"; otherwise the key is left out.
                        if (kField == "QualityInspectionResult")
                        {
                            if (docType == "RCSP" && docTypeRef == "PO")
                            {
                                newItem.Add(kField, "0004");
                            }
                        }
                        else if (drSO.ContainsKey(kFieldRef))
                        {

                            newItem.Add(kField, drSO[kFieldRef].ToString());
                        }
                    }
                    newItem["DocNo"] = "";
                    newItem["DocItemID"] = "";
                    if (transType == "FIN")
                    {
                        newItem["ItemStatus"] = "2";
                        newItem["RefType"] = "01";
                    }
                    if (docType == "RCSP" && docTypeRef == "PROD")
                    {
                        newItem["DocItemRef"] = "1";
                    }
                    else
                    {
                        // DocItemRef links each new line to its source line's DocItemID, so the
                        // source row must have that column.
                        newItem["DocItemRef"] =  drSO["DocItemID"].ToString();
                    }
                    refDoc.Items.Add(newItem);
                }
            }
            // Items keep the order of the source lines. Extra tax or shortfall lines are placed as
            // added by the branches above.
            return refDoc;
        }

    }
}

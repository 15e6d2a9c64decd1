/*
 * Builds a draft target document from an existing reference document. GetReferenceDoc takes the
 * target and reference transaction types, their document types and the reference document number,
 * and returns a RefDoc whose Header and Items are filled by copying reference columns through
 * field-mapping rows. It first resolves table names: header tables come from PCMBSTRANSHEADER, and
 * item tables come from PCMBSTRANSLIST checked against PCMBSDOCREFITEM. It then reads the
 * reference header row and item rows, with filters chosen by the type pair. Header and item
 * mapping follow, and for FIN targets the item step also nets debit against credit or adds tax
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Data.SqlClient;
using System.Data;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;
using System.Globalization;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Get Reference Doc Item
        /// </summary>
        public RefDoc GetReferenceDoc(string transType, string docType, string transTypeRef, string docTypeRef, string docNo)
        {
            // The result starts with an empty header and an empty item list, so an unmatched type
            // pair or a missing reference still returns a RefDoc rather than null. The locals
            // below carry table names and running totals between the lookup, fetch and mapping
            // phases.
            RefDoc res = new RefDoc();
            res.Header = new Dictionary<string, object>();
            res.Items = new List<Dictionary<string, object>>();

            // Reference header row. It stays an empty dictionary when no reference header table is
            // resolved, and the header mapping loops then copy nothing from it.
            Dictionary<string, object> dtRefHeader = new Dictionary<string, object>();
            // Reference item rows that drive the item mapping. They stay empty when no reference
            // item table is resolved or when the chosen branch selects nothing.
            List<Dictionary<string, object>> dt = new List<Dictionary<string, object>>();

            string tableDocType = string.Empty;
            string tableDocTypeRef = string.Empty;
            string tableItemType = string.Empty;
            string tableItemTypeRef = string.Empty;
            // totSalesRef is the NetAmount sum of the sales or purchase item rows and is set only
            // for FIN from SLS or PUR. totInvoiceRef accumulates Amount of source lines with
            // Status "1", and balanceRef is their difference. Outside those pairs totSalesRef
            // stays 0, yet the general header branch still writes it.
            decimal totSalesRef = 0;
            decimal totInvoiceRef = 0;
            decimal balanceRef = 0;
            // Tax mode taken from the first sales or purchase item row. "1" and "2" select the two
            // tax calculations in the item loop; any other value, including this default, adds no
            // tax line.
            string taxType = "";



            #region Get Table Doc
            #region Get Src
            List<WhereClause> clDocType = new List<WhereClause>();
            clDocType.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            // Only the first matching row's TableName is used; with no row the target header table
            // name stays empty.
            Dictionary<String, Object> DocType = db.GetData("PCMBSTRANSHEADER", clDocType).FirstOrDefault();
            if (DocType != null)
            {
                tableDocType = DocType["TableName"].ToString();
            }
            #endregion
            #region Get Ref
            List<WhereClause> clDocTypeRef = new List<WhereClause>();
            clDocTypeRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            // Same lookup for the reference transaction type. An empty result here skips reading
            // the reference header row.
            Dictionary<String, Object> DocTypeRef = db.GetData("PCMBSTRANSHEADER", clDocTypeRef).FirstOrDefault();
            if (DocTypeRef != null)
            {
                tableDocTypeRef = DocTypeRef["TableName"].ToString();
            }
            #endregion
            #endregion

            #region Get Table Item
            #region Get Src
            List<WhereClause> clItemType = new List<WhereClause>();
            clItemType.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            clItemType.Add(new WhereClause { FieldName = "Sequence", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
            // The target item table is the PCMBSTRANSLIST row with Sequence "1", so a transaction
            // type with several item tables uses only that one on the target side.
            Dictionary<String, Object> ItemType = db.GetData("PCMBSTRANSLIST", clItemType).FirstOrDefault();
            if (ItemType != null)
            {
                tableItemType = ItemType["TableName"].ToString();
            }
            #endregion
            #region Get Ref
            List<WhereClause> clItemTypeRef = new List<WhereClause>();
            clItemTypeRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
            // The reference side may list several item tables. Each is tested against
            // PCMBSDOCREFITEM for this docType/docTypeRef pair, and since later matches overwrite
            // tableItemTypeRef, the last table with a mapping row wins.
            var TransListRef = db.GetData("PCMBSTRANSLIST", clItemTypeRef);
            foreach (var item in TransListRef)
            {
                // The clause list is cleared and refilled for each candidate table, so each query
                // carries exactly these three filters. The same list is cleared again later and
                // reused as an empty filter in the tax section.
                clItemTypeRef.Clear();
                clItemTypeRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clItemTypeRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clItemTypeRef.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = item["TableName"].ToString() });
                Dictionary<String, Object> DataListRefRef = db.GetData("PCMBSDOCREFITEM", clItemTypeRef).FirstOrDefault();
                if (DataListRefRef != null)
                {
                    tableItemTypeRef = item["TableName"].ToString();
                }
            }
            #endregion
            #endregion

            // Reads the reference header by document number and reference doc type. FirstOrDefault
            // gives null when no row matches, and the header mapping below calls ContainsKey on
            // the result, so it relies on a row being found.
            if (!string.IsNullOrWhiteSpace(tableDocTypeRef))
            {

                List<WhereClause> clDocRefHeader = new List<WhereClause>();
                clDocRefHeader.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                clDocRefHeader.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                dtRefHeader = db.GetData(tableDocTypeRef, clDocRefHeader).FirstOrDefault();
            }
            // Item rows are read only when a reference item table was resolved. The branches are
            // tested in order: the three FIN pairs match on transaction type whatever the document
            // types are. The document-type pairs apply only when none of them matched. All
            // comparisons are ordinal and case-sensitive.
            if (!string.IsNullOrWhiteSpace(tableItemTypeRef))
            {
                if (transType == Constanta.FIN && transTypeRef == Constanta.FIN)
                {
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // FIN from FIN takes only reference lines whose ItemStatus is above "2".
                    clDoc.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Greater, TargetValue = "2" });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                }
                // Proses penarikan data dari Sales Order ke Final Stock Movement
                else if (transType == Constanta.FIN && transTypeRef == Constanta.SLS)
                {
                    // All reference lines of the document are taken. The sales item table is read
                    // separately to get the tax mode and the total used later for the balance.
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();

                    List<WhereClause> clItems = new List<WhereClause>();
                    clItems.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });

                    // Example: three sales items with NetAmount 100, 250 and 650 give totSalesRef
                    // 1000. An empty result gives 0 from Sum and leaves taxType empty. Only the
                    // first row's TaxType is used for every line, and NetAmount is converted from
                    // its string form with the current culture.
                    var dataItems = db.GetData("PTRSALESITEMS", clItems).ToList();
                    if (dataItems != null && dataItems.Count > 0)
                    {
                        taxType = dataItems.FirstOrDefault()["TaxType"].ToString();
                    }
                    totSalesRef = dataItems.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                // Proses penarikan data dari Purchase Order ke Final Stock Movement
                else if (transType == Constanta.FIN && transTypeRef == Constanta.PUR)
                {
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();

                    List<WhereClause> clItems = new List<WhereClause>();
                    clItems.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });

                    // Same as the sales branch but reads purchase items. The sum still lands in
                    // totSalesRef, which the header exposes as TotSalesRef.
                    var dataItems = db.GetData("PTRPURCHITEM", clItems).ToList();
                    if (dataItems != null && dataItems.Count > 0)
                    {
                        taxType = dataItems.FirstOrDefault()["TaxType"].ToString();
                    }
                    totSalesRef = dataItems.Sum(item => Convert.ToDecimal(item["NetAmount"].ToString()));
                }
                else if (docType == Constanta.GICU && docTypeRef == Constanta.SORD)
                {
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // For GICU from SORD, only lines with ItemStatus "1" are taken.
                    clDoc.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "1" });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                }
                else if (docType == Constanta.GINT && docTypeRef == Constanta.SORD)
                {
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // GINT from SORD takes lines of warehouse "0001" whose QtyPurchase equals "0".
                    // The CMDSRV0004 case under PO instead takes lines with QtyPurchase above
                    // zero.
                    clDoc.Add(new WhereClause { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    clDoc.Add(new WhereClause { FieldName = "QtyPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                }

                else if (docType == Constanta.PO && docTypeRef == Constanta.SORD)
                {
                    #region cabinet-PO
                    // PO from SORD depends on which reference item table was resolved. For
                    // PTRALLOCATION it takes lines with IsProductionPurchase "0002" and ItemStatus
                    // "0". For CMDSRV0004 it takes warehouse "0001" lines with QtyPurchase above
                    // zero. Any other table leaves dt empty, so no items are produced.
                    if (tableItemTypeRef == "PTRALLOCATION")
                    {
                        List<WhereClause> clDoc = new List<WhereClause>();
                        clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        clDoc.Add(new WhereClause { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0002" });
                        clDoc.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                        dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                    }
                    #endregion
                    #region cpo - stock
                    else if (tableItemTypeRef == "CMDSRV0004")
                    {
                        List<WhereClause> clDoc = new List<WhereClause>();
                        clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                        clDoc.Add(new WhereClause { FieldName = "Warehouse", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                        clDoc.Add(new WhereClause { FieldName = "QtyPurchase", Operator = WhereClauseOperator.Greater, TargetValue = "0" });
                        dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                    }
                    #endregion
                }
                else if (docType == Constanta.PROD && docTypeRef == Constanta.SORD)
                {
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    // PROD from SORD uses the same filter shape as the PTRALLOCATION case but with
                    // IsProductionPurchase "0001", on whichever reference item table was resolved.
                    clDoc.Add(new WhereClause { FieldName = "IsProductionPurchase", Operator = WhereClauseOperator.Equal, TargetValue = "0001" });
                    clDoc.Add(new WhereClause { FieldName = "ItemStatus", Operator = WhereClauseOperator.Equal, TargetValue = "0" });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                }
                else
                {
                    // Any other pair, including FIN targets from other reference types, takes
                    // every line of the document with no extra filter.
                    List<WhereClause> clDoc = new List<WhereClause>();
                    clDoc.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    dt = db.GetData(tableItemTypeRef, clDoc).ToList();
                }
            }
            #region Reference Mapping
            #region Header
            // Each PCMBSDOCREFITEM row pairs a target field (ItemField) with a reference column
            // (ItemFieldRef). A field is copied only when the reference header has that column, so
            // mapped fields missing from the source are absent from Header. Copied values are
            // stored as strings.
            if (docType == Constanta.PROD && docTypeRef == Constanta.SORD)
            {
                List<WhereClause> clDocRef = new List<WhereClause>();
                clDocRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clDocRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clDocRef.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableDocType });
                // For PROD from SORD the mapping is not filtered on TableItemRef. MaterialID and
                // Quantity come from the first selected item row instead of the header, with
                // Quantity read from its StockAllocation column. With no item rows the
                // null-conditional yields null for both.
                var DataListRef = db.GetData("PCMBSDOCREFITEM", clDocRef);
                foreach (var item in DataListRef)
                {
                    string itemfield = item["ItemField"].ToString();
                    string itemref = item["ItemFieldRef"].ToString();

                    if (itemfield == "MaterialID")
                    {
                        res.Header[itemfield] = dt.FirstOrDefault()?[itemfield].ToString();
                    }
                    else if (itemfield == "Quantity")
                    {
                        res.Header[itemfield] = dt.FirstOrDefault()?["StockAllocation"].ToString();
                    }
                    else if (dtRefHeader.ContainsKey(itemref))
                    {
                        res.Header[itemfield] = dtRefHeader[itemref].ToString();
                    }
                }
            }
            else if (transType == Constanta.FIN && transTypeRef == Constanta.FIN)
            {
                List<WhereClause> clDocRef = new List<WhereClause>();
                clDocRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clDocRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clDocRef.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableDocType });
                clDocRef.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableDocTypeRef });
                var DataListRef = db.GetData("PCMBSDOCREFITEM", clDocRef);
                foreach (var item in DataListRef)
                {
                    string itemfield = item["ItemField"].ToString();
                    string itemref = item["ItemFieldRef"].ToString();
                    if (dtRefHeader.ContainsKey(itemref))
                    {
                        res.Header[itemfield] = dtRefHeader[itemref].ToString();
                    }
                }
                // The fixed reference keys are written after the mapping loop, so they override
                // any mapped field of the same name. docNo fills both DocIDRef and IntDocRef, and
                // DocStatus "9" is set only for FIN from FIN.
                res.Header["TransTypeRef"] = transTypeRef;
                res.Header["DocTypeRef"] = docTypeRef;
                res.Header["DocIDRef"] = docNo;
                res.Header["IntDocRef"] = docNo;

                res.Header["DocStatus"] = "9";
            }
            else
            {
                List<WhereClause> clDocRef = new List<WhereClause>();
                clDocRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clDocRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clDocRef.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableDocType });
                clDocRef.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableDocTypeRef });
                var DataListRef = db.GetData("PCMBSDOCREFITEM", clDocRef);
                foreach (var item in DataListRef)
                {
                    string itemfield = item["ItemField"].ToString();
                    string itemref = item["ItemFieldRef"].ToString();
                    if (dtRefHeader.ContainsKey(itemref))
                    {
                        res.Header[itemfield] = dtRefHeader[itemref].ToString();
                    }
                }
                res.Header["TransTypeRef"] = transTypeRef;
                // TotSalesRef holds the NetAmount sum for FIN from SLS or PUR and 0 for every
                // other pair reaching this branch. TotInvoiceRef and BalanceRef are added later in
                // the item loop, and only for those two pairs.
                res.Header["TotSalesRef"] = totSalesRef;
                res.Header["DocTypeRef"] = docTypeRef;
                res.Header["DocIDRef"] = docNo;
                res.Header["IntDocRef"] = docNo;
            }

            #endregion
            #region Items
            // Item mapping for FIN targets selects mapping rows by the target Sequence 1 item
            // table and the resolved reference item table. Each reference line becomes a
            // dictionary of mapped fields, and Add throws if two mapping rows share an ItemField.
            // Only FIN from FIN and FIN from SLS or PUR add to Items; for any other reference type
            // the built dictionaries are dropped.
            if (transType == Constanta.FIN)
            {
                List<WhereClause> clDocRef = new List<WhereClause>();
                clDocRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clDocRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clDocRef.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemType });
                clDocRef.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTypeRef });
                var DataListRef = db.GetData("PCMBSDOCREFITEM", clDocRef);
                foreach (var item in dt)
                {
                    Dictionary<string, object> replacedData = new Dictionary<string, object>();
                    foreach (var itemref in DataListRef)
                    {
                        string itemfield = itemref["ItemField"].ToString();
                        string itemfieldref = itemref["ItemFieldRef"].ToString();
                        if (item.ContainsKey(itemfieldref))
                        {
                            replacedData.Add(itemfield, item[itemfieldref].ToString());
                        }
                    }
                    // DocNo and DocItemID are set to empty strings even when mapped, so copied
                    // lines never keep the reference document's identifiers.
                    replacedData["DocNo"] = "";
                    replacedData["DocItemID"] = "";

                    if (transType == Constanta.FIN && transTypeRef == Constanta.FIN)
                    {
                        // The mapping must produce these fields and AmountDebet/AmountCredit for
                        // FIN from FIN, or the lookups throw KeyNotFoundException. Blank amounts
                        // count as 0; other values go through Convert.ToDecimal with the current
                        // culture.
                        string itemStatus = replacedData["ItemStatus"].ToString();
                        string refDocId = replacedData["RefDocID"].ToString();
                        string docItemRef = replacedData["DocItemRef"].ToString();
                        // The uppercase AmountDebet/AmountCredit accumulate the matching lines
                        // read below. The lowercase amountDebet/amountCredit hold this line's own
                        // amounts.
                        decimal AmountDebet = 0;
                        decimal AmountCredit = 0;
                        decimal amountDebet = 0;
                        decimal amountCredit = 0;
                        amountDebet = !string.IsNullOrWhiteSpace(replacedData["AmountDebet"].ToString()) ? Convert.ToDecimal(replacedData["AmountDebet"].ToString()) : 0;
                        amountCredit = !string.IsNullOrWhiteSpace(replacedData["AmountCredit"].ToString()) ? Convert.ToDecimal(replacedData["AmountCredit"].ToString()) : 0;
                        // Status "0" reverses the line by swapping debit and credit in both the
                        // transaction and company-currency columns. Example: debit 500 and credit
                        // 0 become debit 0 and credit 500.
                        if (itemStatus == "0")
                        {
                            replacedData["AmountCredit"] = amountDebet;
                            replacedData["AmountCreditCompCurr"] = amountDebet;
                            replacedData["AmountDebet"] = amountCredit;
                            replacedData["AmountDebetCompCurr"] = amountCredit;
                        }
                        else if (itemStatus == "1")
                        {
                            // Status "1" sums every line in the reference item table with the same
                            // RefDocID and DocItemRef, and the new line takes the remaining open
                            // amount on the opposite side. Example: this line has credit 1000 and
                            // debit 0, and matching lines total debit 400, so the new line gets
                            // debit 600 and credit 0. If the sum exceeds the line's amount, the
                            // mapped amounts stay.
                            List<WhereClause> wCl = new List<WhereClause>();
                            wCl.Add(new WhereClause { FieldName = "RefDocID", Operator = WhereClauseOperator.Equal, TargetValue = refDocId });
                            wCl.Add(new WhereClause { FieldName = "DocItemRef", Operator = WhereClauseOperator.Equal, TargetValue = docItemRef });
                            var data = db.GetData(tableItemTypeRef, wCl);
                            if (data != null)
                            {
                                foreach (Dictionary<string, object> dataItem in data)
                                {
                                    AmountDebet += !string.IsNullOrWhiteSpace(dataItem["AmountDebet"].ToString()) ? Convert.ToDecimal(dataItem["AmountDebet"].ToString()) : 0;
                                    AmountCredit += !string.IsNullOrWhiteSpace(dataItem["AmountCredit"].ToString()) ? Convert.ToDecimal(dataItem["AmountCredit"].ToString()) : 0;
                                }
                                if (amountDebet == 0)
                                {
                                    if (AmountDebet <= amountCredit)
                                    {
                                        decimal remainining = amountCredit - AmountDebet;
                                        replacedData["AmountDebet"] = remainining;
                                        replacedData["AmountDebetCompCurr"] = remainining;
                                        replacedData["AmountCredit"] = 0;
                                        replacedData["AmountCreditCompCurr"] = 0;
                                    }
                                }
                                if (amountCredit == 0)
                                {
                                    if (AmountCredit <= amountDebet)
                                    {
                                        decimal remainining = amountDebet - AmountCredit;
                                        replacedData["AmountCredit"] = remainining;
                                        replacedData["AmountCreditCompCurr"] = remainining;
                                        replacedData["AmountDebet"] = 0;
                                        replacedData["AmountDebetCompCurr"] = 0;
                                    }
                                }

                            }
                        }
                        // Every FIN-from-FIN line is stamped with ItemStatus "2", RefType "01" and
                        // the reference transaction and document types before it is added. Lines
                        // with other statuses keep their mapped amounts.
                        replacedData["ItemStatus"] = "2";
                        replacedData["RefType"] = "01";
                        replacedData["RefDocTr"] = transTypeRef;
                        replacedData["RefDocTy"] = docTypeRef;

                        res.Items.Add(replacedData);
                    }
                    else if (transType == Constanta.FIN && (transTypeRef == Constanta.SLS || transTypeRef == Constanta.PUR))
                    {
                        // Lines with Status "1" add their Amount to totInvoiceRef, and
                        // TotInvoiceRef and BalanceRef are rewritten on each pass, so after the
                        // loop they hold totals over all lines. Example: totSalesRef 1000 with
                        // Status "1" lines of 300 and 200 ends at TotInvoiceRef 500 and BalanceRef
                        // 500. With no lines, neither key is set.
                        if (item["Status"].ToString() == "1")
                        {
                            totInvoiceRef += !string.IsNullOrWhiteSpace(item["Amount"].ToString()) ? Convert.ToDecimal(item["Amount"].ToString()) : 0;
                        }
                        balanceRef = totSalesRef - totInvoiceRef;
                        res.Header["TotInvoiceRef"] = totInvoiceRef;
                        res.Header["BalanceRef"] = balanceRef;

                        #region CP.

                        // The shared clause list is emptied and reused as a no-filter query, so
                        // every PCMFILODEFAULTACCREF row is read again for each line. The first
                        // TAX row becomes the tax account and the first other row the line
                        // account. Both are indexed unconditionally below, so the table needs at
                        // least one row of each kind or a NullReferenceException follows.
                        clDocTypeRef.Clear();
                        var dataDefVat = db.GetData("PCMFILODEFAULTACCREF", clDocTypeRef).ToList();

                        var dataTax = dataDefVat.Where(a => a["Flag"].ToString() == "TAX").Select(a => a).FirstOrDefault();
                        var dataSTaxAcc = dataDefVat.Where(a => a["Flag"].ToString() != "TAX").Select(a => a).FirstOrDefault();

                        decimal taxVatDeb = 0;
                        decimal amountTot = 0;

                        amountTot = !string.IsNullOrWhiteSpace(item["Amount"].ToString()) ? Convert.ToDecimal(item["Amount"].ToString()) : 0;

                        // insParams is a new tax line tied back to the reference by RefDocID
                        // (docNo) and DocItemRef (the source DocItemID). It is added only for tax
                        // modes "1" and "2", and always before the mapped line.
                        Dictionary<String, Object> insParams = new Dictionary<string, object>();

                        insParams["DocNo"] = "";
                        insParams["DocItemID"] = "";
                        insParams["ItemStatus"] = "0";
                        insParams["RefType"] = "01";
                        insParams["RefDocID"] = docNo;
                        insParams["DocItemRef"] = item["DocItemID"].ToString();
                        insParams["RefDocTr"] = transTypeRef;
                        insParams["RefDocTy"] = docTypeRef;

                        string AccVat1 = string.Empty;
                        string AccVat2 = string.Empty;
                        string AccVat3 = string.Empty;
                        string AccVat4 = string.Empty;

                        // DebitKredit "K" puts an account's amount in the credit columns and
                        // zeroes the debit ones; any other value uses the debit side. AccVat1-4
                        // resolve this for the tax account and AccVat5-8 for the line account.
                        if (dataTax["DebitKredit"].ToString() == "K")
                        {
                            AccVat1 = "AmountCredit";
                            AccVat2 = "AmountCreditCompCurr";
                            AccVat3 = "AmountDebet";
                            AccVat4 = "AmountDebetCompCurr";
                        }
                        else
                        {
                            AccVat1 = "AmountDebet";
                            AccVat2 = "AmountDebetCompCurr";
                            AccVat3 = "AmountCredit";
                            AccVat4 = "AmountCreditCompCurr";
                        }

                        string AccVat5 = string.Empty;
                        string AccVat6 = string.Empty;
                        string AccVat7 = string.Empty;
                        string AccVat8 = string.Empty;

                        if (dataSTaxAcc["DebitKredit"].ToString() == "K")
                        {
                            AccVat5 = "AmountCredit";
                            AccVat6 = "AmountCreditCompCurr";
                            AccVat7 = "AmountDebet";
                            AccVat8 = "AmountDebetCompCurr";
                        }
                        else
                        {
                            AccVat5 = "AmountDebet";
                            AccVat6 = "AmountDebetCompCurr";
                            AccVat7 = "AmountCredit";
                            AccVat8 = "AmountCreditCompCurr";
                        }

                        // Mode "1" treats Amount as gross. The net is Amount / 1.1 rounded to a
                        // whole number, and Math.Round on decimal rounds halves to even. The tax
                        // line gets the difference, e.g. 1000 / 1.1 = 909.09 → 909, so the tax is
                        // 91. The mapped line keeps its own-side amount, and only its opposite
                        // side is zeroed.
                        if (taxType == "1")
                        {
                            // Parsing with en-US reads the literal with a period as the decimal
                            // separator whatever the current culture is.
                            decimal exchRate = decimal.Parse("1.1", CultureInfo.CreateSpecificCulture("en-US"));

                            decimal clearVal = amountTot / exchRate;
                            clearVal = Math.Round(clearVal, 0);

                            taxVatDeb = amountTot - clearVal;

                            insParams["GLAccountID"] = dataTax["AccountID"].ToString();
                            insParams["AccountGroup"] = dataTax["AccountClass"].ToString();
                            insParams[AccVat1] = taxVatDeb;
                            insParams[AccVat2] = taxVatDeb;
                            insParams[AccVat3] = "0";
                            insParams[AccVat4] = "0";
                            replacedData[AccVat7] = "0";
                            replacedData[AccVat8] = "0";

                            res.Items.Add(insParams);
                        }
                        else if (taxType == "2")
                        {
                            // Mode "2" treats Amount as net. Tax is Amount × 0.1 rounded to a
                            // whole number, and the mapped line is rewritten with net plus tax on
                            // the line account's side. Example: 1234 gives tax 123.4 → 123 and a
                            // line amount of 1357.
                            decimal exchRate = decimal.Parse("0.1", CultureInfo.CreateSpecificCulture("en-US"));

                            taxVatDeb = amountTot * exchRate;
                            taxVatDeb = Math.Round(taxVatDeb, 0);

                            insParams["GLAccountID"] = dataTax["AccountID"].ToString();
                            insParams["AccountGroup"] = dataTax["AccountClass"].ToString();
                            insParams[AccVat1] = taxVatDeb;
                            insParams[AccVat2] = taxVatDeb;
                            insParams[AccVat3] = "0";
                            insParams[AccVat4] = "0";

                            res.Items.Add(insParams);

                            amountTot += taxVatDeb;

                            replacedData[AccVat5] = amountTot;
                            replacedData[AccVat6] = amountTot;
                            replacedData[AccVat7] = "0";
                            replacedData[AccVat8] = "0";
                        }
                        #endregion

                        // Each mapped line ends with ItemStatus "2", RefType "01" and the non-TAX
                        // account as GL account and group, overriding mapped values of those
                        // names. It is appended after its tax line, if any.
                        replacedData["ItemStatus"] = "2";
                        replacedData["RefType"] = "01";
                        replacedData["GLAccountID"] = dataSTaxAcc["AccountID"].ToString();
                        replacedData["AccountGroup"] = dataSTaxAcc["AccountClass"].ToString();
                        res.Items.Add(replacedData);
                    }
                }
            }
            else
            {
                // Non-FIN targets use the same item mapping with one exception:
                // QualityInspectionResult is never copied from the source. It is set to "0004" for
                // RCSP from PO and left out otherwise.
                List<WhereClause> clDocRef = new List<WhereClause>();
                clDocRef.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
                clDocRef.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });
                clDocRef.Add(new WhereClause { FieldName = "TransTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = transTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "DocTypeRef", Operator = WhereClauseOperator.Equal, TargetValue = docTypeRef });
                clDocRef.Add(new WhereClause { FieldName = "TableItem", Operator = WhereClauseOperator.Equal, TargetValue = tableItemType });
                clDocRef.Add(new WhereClause { FieldName = "TableItemRef", Operator = WhereClauseOperator.Equal, TargetValue = tableItemTypeRef });
                var DataListRef = db.GetData("PCMBSDOCREFITEM", clDocRef);

                foreach (var item in dt)
                {
                    Dictionary<string, object> replacedData = new Dictionary<string, object>();
                    foreach (var itemref in DataListRef)
                    {
                        string itemfield = itemref["ItemField"].ToString();
                        string itemfieldref = itemref["ItemFieldRef"].ToString();

                        if (itemfield == "QualityInspectionResult")
                        {
                            if (docType == Constanta.RCSP && docTypeRef == Constanta.PO)
                            {
                                replacedData.Add(itemfield, "0004");
                            }
                        }
                        else if (item.ContainsKey(itemfieldref))
                        {
                            replacedData.Add(itemfield, item[itemfieldref].ToString());
                        }
                    }
                    replacedData["DocNo"] = "";
                    replacedData["DocItemID"] = "";

                    if (transType == Constanta.FIN)
                    {
                        replacedData["ItemStatus"] = "2";
                        replacedData["RefType"] = "01";
                    }

                    // DocItemRef links each new line to its source line's DocItemID, which the
                    // source row must then contain. The exception is RCSP from PROD, where every
                    // line gets "1".
                    if (docType == Constanta.RCSP && docTypeRef == Constanta.PROD) {
                        replacedData["DocItemRef"] = "1";
                    }
                    else
                    {
                        replacedData["DocItemRef"] = item["DocItemID"].ToString();
                    }
                        
                    res.Items.Add(replacedData);
                }
            }
            #endregion
            #endregion
            // Items follow dt's order, and in the FIN-from-SLS/PUR case each tax line comes
            // directly before the line it was derived from.
            return res;
        }
        /// <summary>
        /// Type codes compared with == against the method's string arguments, so matches are exact,
        /// ordinal and case-sensitive.
        /// </summary>
        class Constanta
        {
            public const string FIN = "FIN";
            public const string SLS = "SLS";
            public const string PUR = "PUR";
            public const string SORD = "SORD";
            public const string PO = "PO"; 
            public const string GICU = "GICU";
            public const string RCSP = "RCSP";
            public const string PROD = "PROD";
            public const string GINT = "GINT";
        }
    }
}

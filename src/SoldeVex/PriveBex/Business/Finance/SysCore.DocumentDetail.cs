/*
 * Saves a document's detail rows, table by table, and gives the document-saving entry point a
 * default last argument. SaveDocDetail reads the tables configured for a transaction type and
 * document type from PCMBSTRANSLIST. It routes each incoming row to the table whose name is its
 * key. It splits those rows by their FlagCrud marker and writes inserts, then updates, then
 * deletes through SaveNonCommit under the caller's Token. The shorter SaveDocument overload fills
 * in "Web" and forwards everything else to the fuller overload.
 */
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Data.Element;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Core.Application.Message;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Each element of detail maps a table name to one row dictionary. Rows whose key matches
        /// no TableName in the configuration are never written.
        /// </summary>
        public void SaveDocDetail(string transType, IEnumerable<Dictionary<string, object>> detail, UserData user, string Token, string docNo, string docType)
        {
            List<WhereClause> where = new List<WhereClause>();
            where.Add(new WhereClause { FieldName = "TransType", Operator = WhereClauseOperator.Equal, TargetValue = transType });
            where.Add(new WhereClause { FieldName = "DocType", Operator = WhereClauseOperator.Equal, TargetValue = docType });

            // Runs before the where list is cleared and reused inside the loop, so this lookup
            // filters only by TransType and DocType.
            IEnumerable<Dictionary<string, object>> transaction = db.GetData("PCMBSTRANSLIST", where);
            Dictionary<string, object> detailItem = new Dictionary<string, object>();
            // Flattens every dictionary's pairs into one list, so a single element may hold rows
            // for several tables. Each Value must be a Dictionary<string, object>, or the later
            // cast throws.
            List<VDataCollection> detailRaw = detail.SelectMany(items => items).Select(item => new VDataCollection { Key = item.Key, Value = item.Value }).ToList();

            // An empty or all-empty detail skips the whole method, so nothing is read or saved.
            if (detailRaw.Count > 0)
            {
                foreach (Dictionary<string, object> item in transaction)
                {
                    string tableItem = item["TableName"].ToString();
                    List<Dictionary<string, object>> dataDetail = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> newDataDetail = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> deleteDataDetail = new List<Dictionary<string, object>>();
                    List<Dictionary<string, object>> updateDataDetail = new List<Dictionary<string, object>>();

                    SolreraDataTable tbl = new SolreraDataTable(db, tableItem);
                    // The table object needs the database field structure before any SaveNonCommit
                    // call on it.
                    tbl.FieldStructure = db.GetTableStructure(tableItem).ToList();

                    var filteredDetailItems = detailRaw.Where(a => a.Key == tableItem).ToList();

                    foreach (VDataCollection newItem in filteredDetailItems)
                    {
                        detailItem = (Dictionary<string, object>)newItem.Value;
                        dataDetail.Add(detailItem);
                    }

                    where.Clear();
                    where.Add(new WhereClause { FieldName = "DocNo", Operator = WhereClauseOperator.Equal, TargetValue = docNo });
                    IEnumerable<Dictionary<string, object>> items = db.GetData(tableItem, where);
                    int itemCount = dataDetail.Where(a => a["DocNo"].ToString() != "").Count();
                    int countItem = 0;
                    // Every row must carry a FlagCrud key, because a missing key throws here. Rows
                    // marked with anything other than I, U or D are ignored.
                    List<Dictionary<string, object>> newDataDetailItems = dataDetail.Where(a => a["FlagCrud"].ToString() == "I").ToList();
                    foreach (Dictionary<string, object> newDataDetailItem in newDataDetailItems)
                    {
                        int lastDocItemID;
                        // Only rows with both keys and a blank DocNo are numbered; other insert
                        // rows keep their own DocNo and DocItemID. For example, if
                        // GetLastDocItemID returns 5 for both of two blank rows, they become items
                        // 6 and 7, because countItem starts at zero for each table.
                        if (newDataDetailItem.ContainsKey("DocNo") && newDataDetailItem.ContainsKey("DocItemID"))
                        {
                            if (string.IsNullOrWhiteSpace(newDataDetailItem["DocNo"].ToString()))
                            {
                                countItem++;
                                lastDocItemID = GetLastDocItemID(tableItem, docNo);
                                newDataDetailItem["DocNo"] = docNo;
                                newDataDetailItem["DocItemID"] = lastDocItemID + countItem;
                            }
                        }

                        newDataDetail.Add(newDataDetailItem);
                    }

                    List<Dictionary<string, object>> updateDataDetailItems = dataDetail.Where(a => a["FlagCrud"].ToString() == "U").ToList();
                    updateDataDetail.AddRange(updateDataDetailItems);

                    List<Dictionary<string, object>> deleteDataDetailItems = dataDetail.Where(a => a["FlagCrud"].ToString() == "D").ToList();                    
                    deleteDataDetail.AddRange(deleteDataDetailItems);

                    // Insert rows get both creation and change audit stamps, and only for the
                    // fields the row already contains.
                    if (newDataDetail.Count() > 0)
                    {
                        foreach (Dictionary<string, object> newDataDetailItem in newDataDetail)
                        {
                            if (newDataDetailItem.ContainsKey("CreateBy"))
                            {
                                newDataDetailItem["CreateBy"] = user.UserName;
                            }
                            if (newDataDetailItem.ContainsKey("CreateDate"))
                            {
                                newDataDetailItem["CreateDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                            if (newDataDetailItem.ContainsKey("ChangeBy"))
                            {
                                newDataDetailItem["ChangeBy"] = user.UserName;
                            }
                            if (newDataDetailItem.ContainsKey("ChangeDate"))
                            {
                                newDataDetailItem["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }

                        // Clearing all three lists first means each SaveNonCommit call sends only
                        // one kind of change. The null-conditional calls allow for lists that were
                        // never set.
                        tbl.DeleteDataRows?.Clear();
                        tbl.UpdateDataRows?.Clear();
                        tbl.NewDataRows?.Clear();
                        tbl.NewDataRows = newDataDetail.ToList();
                        tbl.SaveNonCommit(Token);
                    }

                    // Update rows get only change stamps, so their CreateBy and CreateDate stay as
                    // the caller sent them.
                    if (updateDataDetail.Count() > 0)
                    {
                        foreach (Dictionary<string, object> updateDataDetailItem in updateDataDetail)
                        {
                            if (updateDataDetailItem.ContainsKey("ChangeBy"))
                            {
                                updateDataDetailItem["ChangeBy"] = user.UserName;
                            }
                            if (updateDataDetailItem.ContainsKey("ChangeDate"))
                            {
                                updateDataDetailItem["ChangeDate"] = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);
                            }
                        }

                        tbl.DeleteDataRows?.Clear();
                        tbl.UpdateDataRows?.Clear();
                        tbl.NewDataRows?.Clear();
                        tbl.UpdateDataRows = updateDataDetail.ToList();
                        tbl.SaveNonCommit(Token);
                    }

                    // Deletes are sent last, after inserts and updates, and their rows are passed
                    // unchanged, with no audit stamps.
                    if (deleteDataDetail.Count() > 0)
                    {
                        tbl.DeleteDataRows?.Clear();
                        tbl.UpdateDataRows?.Clear();
                        tbl.NewDataRows?.Clear();
                        tbl.DeleteDataRows = deleteDataDetail.ToList();
                        tbl.SaveNonCommit(Token);
                    }
                }
            }
        }

        /// <summary>
        /// Passes "Web" as the extra final argument. The docNo and errorMessage values come back
        /// through the fuller overload's ref parameters.
        /// </summary>
        public void SaveDocument(string transType, string docType, IEnumerable<Dictionary<string, object>> header, IEnumerable<Dictionary<string, object>> detail, ActionSave action, bool forceAction, bool simulate, string Token, ref string docNo, ref SolreraMessage errorMessage)
        {
            this.SaveDocument(transType, docType, header, detail, action, forceAction, simulate, Token, ref docNo, ref errorMessage, "Web");
        }
    }
}

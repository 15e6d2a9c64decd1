/*
 * Records a logging run as one header row plus detail rows, each saved as a single inserted row
 * through a SolreraDataTable built from the table's field structure. SaveHeaderLogPosting picks
 * the next header ID, stores the table name, run time, status and the token's user name, and hands
 * the ID back through Id. SaveDetailLogPosting writes a detail row under whatever Id the caller
 * passes, so it is called after the header method with the ID it returned. Neither method throws;
 * failures are reported only through Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Core.Util;
using SoldeVex.PriveBex.Service.Data.Contract.DataDictionary;

namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore { 

        public void SaveHeaderLogPosting(string tabelName, string status, string Token, ref int Id, ref SolreraMessage Message)
        {
            try
            {
                Message.type = MessageType.NoMessage;
                List<WhereClause> where = new List<WhereClause>();
                Dictionary<string, object> values = new Dictionary<string, object>();
                List<Dictionary<string, object>> dataRows = new List<Dictionary<string, object>>();
                
                // The user resolved from the token supplies the UserName column of the header row.
                UserData uD = UserData.GetByToken(Token);

                string logTableName = "CFILOMASSPOSTLOGHEADER";
                int tokenId = 1;
                string runDate = DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now);

                //generate token id
                IEnumerable<Dictionary<string, object>> logRows = db.GetData(logTableName, where);
                // The empty where list reads every header row. An empty table keeps ID 1; existing
                // IDs 3 and 7 give 8.
                if (logRows.Count() > 0)
                    tokenId = logRows.Max(r => Convert.ToInt32(r["ID"])) + 1;
                
                // Id is set before the save, so the caller holds this value even when the save
                // then fails and Message reports an error.
                Id = tokenId;

                values.Add("ID", tokenId);
                values.Add("TableName", tabelName);
                values.Add("RunDate", runDate);
                values.Add("Status", status);
                values.Add("UserName", uD.UserName);
                dataRows.Add(values);
                //save the log
                SolreraDataTable logData = new SolreraDataTable(this.db, logTableName);
                logData.FieldStructure = db.GetTableStructure(logTableName).ToList();
                // Pending delete and update rows are emptied so that Save only inserts the single
                // row built above.
                if (logData.DeleteDataRows != null) { logData.DeleteDataRows.Clear(); }
                if (logData.UpdateDataRows != null) { logData.UpdateDataRows.Clear(); }
                if (logData.NewDataRows != null) { logData.NewDataRows.Clear(); }
                logData.NewDataRows = dataRows;
                logData.Save();

            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                // The reported text comes from at most two levels of inner exceptions: with A
                // wrapping B wrapping C, C's message is used; with only A wrapping B, B's.
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }

        public void SaveDetailLogPosting(string DocNo, string DocType, string Status, string Notes, ref int Id, ref SolreraMessage Message)
        {
            try
            {
                Message.type = MessageType.NoMessage;
                List<WhereClause> where = new List<WhereClause>();
                Dictionary<string, object> values = new Dictionary<string, object>();
                List<Dictionary<string, object>> dataRows = new List<Dictionary<string, object>>();

                string logTableName = "CFILOMASSPOSTLOGDETAIL";
       
                // Id is only read here, never changed, and becomes the detail row's ID that ties
                // it to its header.
                values.Add("ID", Id);
                values.Add("DocNo", DocNo);
                values.Add("DocType", DocType);
                values.Add("Status", Status);
                values.Add("Notes", Notes);
                dataRows.Add(values);
                //save the log
                SolreraDataTable logData = new SolreraDataTable(this.db, logTableName);
                logData.FieldStructure = db.GetTableStructure(logTableName).ToList();
                if (logData.DeleteDataRows != null) { logData.DeleteDataRows.Clear(); }
                if (logData.UpdateDataRows != null) { logData.UpdateDataRows.Clear(); }
                if (logData.NewDataRows != null) { logData.NewDataRows.Clear(); }
                logData.NewDataRows = dataRows;
                logData.Save();
            }
            catch (Exception ex)
            {
                Message.type = MessageType.Error;
                Message.text = ex.InnerException == null ? ex.Message : ex.InnerException.InnerException == null ? ex.InnerException.Message : ex.InnerException.InnerException.Message;
            }
        }
    }
}

/*
 * Inserts, updates or deletes one control record for a company's fiscal period in the
 * PTRACCCONTROL table, depending on an action code. It opens a database connection, loads the
 * table's field structure and looks up the calling user by token for the audit columns. It then
 * passes a single-row list to the table's save call. Errors from the save, and any exception, are
 * turned into message 000005 in English and returned through the ref parameter.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SoldeVex.PriveBex.Core.Application.Message;
using SoldeVex.PriveBex.Data.Access;
using SoldeVex.PriveBex.Data.Core;
using SoldeVex.PriveBex.Core.Util;
namespace SoldeVex.PriveBex.Business.Finance
{
    public partial class SysCore
    {
        /// <summary>
        /// Action "0" inserts, "1" updates and "2" deletes; any other value does nothing and leaves
        /// errorMessage unchanged.
        /// </summary>
        public void CreateAccountingPeriodControl(string company, string period, string year, string action, string status, string Token, ref SolreraMessage errorMessage)
        {
            try
            {
                string msgReturn = string.Empty;
                IDatabase dbConnection = DatabaseFactory.Create();
                SolreraDataTable dt = new SolreraDataTable(dbConnection, "PTRACCCONTROL");
                // The table's column structure is attached before any rows are set on the table
                // object.
                dt.FieldStructure = db.GetTableStructure("PTRACCCONTROL").ToList();
                UserData ud = UserData.GetByToken(Token);
                List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                Dictionary<string, object> row = new Dictionary<string, object>();
                switch (action)
                {
                    case "0":
                        row.Add("CompanyID", company);
                        row.Add("FiscalYear", year);
                        row.Add("FiscalPeriod", period);
                        row.Add("Status", status);
                        row.Add("CreateBy", ud.UserName);
                        // Each timestamp calls DateTime.Now separately, so CreateDate and
                        // ChangeDate can differ slightly.
                        row.Add("CreateDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                        row.Add("ChangeBy", ud.UserName);
                        row.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                        rows.Add(row);
                        dt.NewDataRows = rows;
                        dt.Save(Token, ref msgReturn);
                        // The save reports problems through msgReturn rather than by throwing. Any
                        // non-blank text is wrapped into message 000005 as its parameter.
                        if (!String.IsNullOrWhiteSpace(msgReturn))
                        {
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", msgReturn);
                        }
                        break;
                    // The update row sends the key columns plus Status and the change audit
                    // fields. Creation fields are not included, so they are left out of the
                    // update.
                    case "1":
                        row.Add("CompanyID", company);
                        row.Add("FiscalYear", year);
                        row.Add("FiscalPeriod", period);
                        row.Add("Status", status);
                        row.Add("ChangeBy", ud.UserName);
                        row.Add("ChangeDate", DateConverter.Instance.DatetimeToDateStrDB14(DateTime.Now));
                        rows.Add(row);
                        dt.UpdateDataRows = rows;
                        dt.Save(Token, ref msgReturn);
                        if (!String.IsNullOrWhiteSpace(msgReturn))
                        {
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", msgReturn);
                        }
                        break;

                    // A delete needs only the three key columns; the user data looked up earlier
                    // is not used here.
                    case "2":
                        row.Add("CompanyID", company);
                        row.Add("FiscalYear", year);
                        row.Add("FiscalPeriod", period);
                        rows.Add(row);
                        dt.DeleteDataRows = rows;
                        dt.Save(Token, ref msgReturn);
                        if (!String.IsNullOrWhiteSpace(msgReturn))
                        {
                            errorMessage = GetMessage.GetMessageWithParam("000005", "EN", msgReturn);
                        }
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any exception, including one from the connection or user lookup, is reported the
                // same way, using the exception's message.
                errorMessage = GetMessage.GetMessageWithParam("000005", "EN", ex.Message);
            }
        }
    }
}

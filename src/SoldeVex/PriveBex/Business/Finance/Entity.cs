/*
 * Defines two plain data holders for finance records, with no logic or validation of their own.
 * Entity carries one record as twenty string fields, each exposed through a property marked for
 * data-contract serialization. Amounts, periods and years are all kept as text, so no parsing or
 * numeric checks happen here. RefDoc holds a header as a string-keyed dictionary and items as a
 * list of such dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SoldeVex.PriveBex.Business.Finance
{
    /// <summary>
    /// Both attributes apply: data-contract serializers use the DataMember properties below, while
    /// serializers that honour Serializable work from the private fields.
    /// </summary>
    [Serializable]
    [DataContract]
    public class Entity
    {
        /// <summary>
        /// No constructor sets these fields, so each stays null until assigned.
        /// </summary>
        private string _companyID;
        private string _glAccount;
        private string _businessUnit;
        private string _costCenter;
        private string _sLType;
        private string _sLID;
        private string _accountClass;
        private string _accountType;
        private string _accountSubTyp;
        private string _description;
        private string _clearing;
        private string _fiscalPeriod;
        private string _fiscalYear;
        private string _currency;
        private string _companyCurrency;
        /// <summary>
        /// Amounts are strings, so any arithmetic needs parsing first, and nothing here keeps
        /// AmountBalance in line with the debit and credit values.
        /// </summary>
        private string _amountDebet;
        private string _amountCredit;
        private string _amountDebetCompCurr;
        private string _amountCreditCompCurr;
        private string _amountBalance;

        [DataMember]
        public string CompanyID { get => _companyID; set => _companyID = value; }
        [DataMember]
        public string GlAccount { get => _glAccount; set => _glAccount = value; }
        [DataMember]
        public string BusinessUnit { get => _businessUnit; set => _businessUnit = value; }
        [DataMember]
        public string CostCenter { get => _costCenter; set => _costCenter = value; }
        [DataMember]
        public string SLType { get => _sLType; set => _sLType = value; }
        [DataMember]
        public string SLID { get => _sLID; set => _sLID = value; }
        [DataMember]
        public string AccountClass { get => _accountClass; set => _accountClass = value; }
        [DataMember]
        public string AccountType { get => _accountType; set => _accountType = value; }
        [DataMember]
        public string AccountSubTyp { get => _accountSubTyp; set => _accountSubTyp = value; }
        [DataMember]
        public string Description { get => _description; set => _description = value; }
        [DataMember]
        public string Clearing { get => _clearing; set => _clearing = value; }
        [DataMember]
        public string FiscalPeriod { get => _fiscalPeriod; set => _fiscalPeriod = value; }
        [DataMember]
        public string FiscalYear { get => _fiscalYear; set => _fiscalYear = value; }
        [DataMember]
        public string Currency { get => _currency; set => _currency = value; }
        [DataMember]
        public string CompanyCurrency { get => _companyCurrency; set => _companyCurrency = value; }
        [DataMember]
        public string AmountDebet { get => _amountDebet; set => _amountDebet = value; }
        [DataMember]
        public string AmountCredit { get => _amountCredit; set => _amountCredit = value; }
        [DataMember]
        public string AmountDebetCompCurr { get => _amountDebetCompCurr; set => _amountDebetCompCurr = value; }
        [DataMember]
        public string AmountCreditCompCurr { get => _amountCreditCompCurr; set => _amountCreditCompCurr = value; }
        [DataMember]
        public string AmountBalance { get => _amountBalance; set => _amountBalance = value; }
    }

    public class RefDoc
    {
        /// <summary>
        /// Values are typed object, so readers must cast each entry to the type they expect.
        /// </summary>
        private Dictionary<string, object> _header;
        private List<Dictionary<string, object>> _items;

        /// <summary>
        /// Both properties hand out the stored collection itself, so changes a caller makes to it
        /// show up in this RefDoc; both are null until set.
        /// </summary>
        public Dictionary<string, object> Header { get => _header; set => _header = value; }
        public List<Dictionary<string, object>> Items { get => _items; set => _items = value; }
    }
}

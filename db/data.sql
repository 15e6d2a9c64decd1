-- PriveBex Finance database: the settings the jobs read and the demo company's master data.

INSERT INTO [dbo].[PCMBSTRANSHEADER] ([TransType], [TableName]) VALUES ('FIN', 'PTRFINANCEHEAD')
INSERT INTO [dbo].[PCMBSTRANSHEADER] ([TransType], [TableName]) VALUES ('SLS', 'PTRSALESHEAD')
INSERT INTO [dbo].[PCMBSTRANSHEADER] ([TransType], [TableName]) VALUES ('PUR', 'PTRPURCHHEAD')
GO

INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('FIN', 'GL', 1, 'PTRFINANCEITEM')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('FIN', 'AR', 1, 'PTRFINANCEITEM')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('FIN', 'AP', 1, 'PTRFINANCEITEM')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('FIN', 'FP', 1, 'PTRFINANCEITEM')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('FIN', 'PAY', 1, 'PTRFINANCEITEM')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('SLS', 'SORD', 1, 'PTRSALESITEMS')
INSERT INTO [dbo].[PCMBSTRANSLIST] ([TransType], [DocType], [Sequence], [TableName]) VALUES ('PUR', 'PO', 1, 'PTRPURCHITEM')
GO

INSERT INTO [dbo].[PCMBSTRANSTYPE] ([TransType], [CurrentID], [ChangeBy], [ChangeDate]) VALUES ('FIN', '2600000000', 'system', '20260101000000')
INSERT INTO [dbo].[PCMBSTRANSTYPE] ([TransType], [CurrentID], [ChangeBy], [ChangeDate]) VALUES ('SLS', '0000000001', 'system', '20260101000000')
INSERT INTO [dbo].[PCMBSTRANSTYPE] ([TransType], [CurrentID], [ChangeBy], [ChangeDate]) VALUES ('PUR', '0000000001', 'system', '20260101000000')
INSERT INTO [dbo].[PCMBSENTERPRISENUMBERDOC] ([TableName], [FieldName], [CurrentID], [ChangeBy], [ChangeDate]) VALUES ('PTRFINANCEHEAD', 'DocNo', '2600000000', 'system', '20260101000000')
INSERT INTO [dbo].[PCMBSENTERPRISENUMBERDOC] ([TableName], [FieldName], [CurrentID], [ChangeBy], [ChangeDate]) VALUES ('PCMBSPROCRUNDETAIL', 'ProcessID', '00000000', 'system', '20260101000000')
INSERT INTO [dbo].[PARAMETERNOVOUCHER] ([Kode], [GLAccount], [PosisiAkun], [FiscalYear], [FiscalPeriod], [LastID]) VALUES ('GJ', '', '', '', '', '00000')
INSERT INTO [dbo].[PARAMETERNOVOUCHER] ([Kode], [GLAccount], [PosisiAkun], [FiscalYear], [FiscalPeriod], [LastID]) VALUES ('PJ', '', '', '', '', '00000')
INSERT INTO [dbo].[PCMFILOINVOICENO] ([FiscalYear], [DocType], [LastNo]) VALUES ('2026', 'AR', 0)
INSERT INTO [dbo].[PCMFILOFAKTURNO] ([FiscalYear], [DocType], [StartNo], [EndNo], [LastNo]) VALUES ('2026', 'AR', 1, 500, 0)
GO

INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('AUTOJURNALPROFIT', '390000', 'D')
INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('AUTOJURNALLABABERJALAN', '320000', 'C')
INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('AUTOJURNALENDYEARLABADITAHAN', '310000', 'C')
INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('AUTOJURNALENDYEARLABABERJALAN', '320000', 'D')
INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('PYTOFINANCEDESC', 'Payroll', 'PayGroup+Period')
INSERT INTO [dbo].[PCMEPGENPARAM] ([Parameter], [Value1], [Value2]) VALUES ('PYTOFINANCEDOCSTATUS', '9', '')
INSERT INTO [dbo].[PCMEPMESSAGE] ([MessageID], [LangId], [MessageType], [MessageText]) VALUES ('000005', 'EN', 'Error', 'Process failed: {0}')
GO

INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('110000', 'Cash and bank', 'AS', 'BS', 'AS')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('120000', 'Trade receivables', 'AS', 'BS', 'AS')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('130000', 'Inventory', 'AS', 'BS', 'AS')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('210000', 'Trade payables', 'LI', 'BS', 'LI')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('220000', 'VAT output', 'LI', 'BS', 'LI')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('310000', 'Retained earnings', 'EQ', 'BS', 'LI')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('320000', 'Current year earnings', 'EQ', 'BS', 'LI')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('390000', 'Profit and loss summary', 'PR', 'BS', 'PR')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('410000', 'Sales', 'IN', 'PL', 'IN')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('510000', 'Cost of goods sold', 'EX', 'PL', 'EX')
INSERT INTO [dbo].[PCMFILOCOAGL] ([GlAccount], [Description], [AccountClass], [AccountType], [AccountSubTyp]) VALUES ('520000', 'Salaries', 'EX', 'PL', 'EX')
GO

INSERT INTO [dbo].[PCMFILOACCCOMPANY] ([CompanyID], [GlAccount]) SELECT 'PBX1', [GlAccount] FROM [dbo].[PCMFILOCOAGL]
INSERT INTO [dbo].[PCMFILODEFAULTACCREF] ([Flag], [AccountID], [AccountClass], [DebitKredit]) VALUES ('TAX', '220000', 'LI', 'K')
INSERT INTO [dbo].[PCMFILODEFAULTACCREF] ([Flag], [AccountID], [AccountClass], [DebitKredit]) VALUES ('CUST', '120000', 'AS', 'D')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('AP', 'RCSP', 'D', '130000', '', 'AS')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('AP', 'RCSP', 'K', '', '210000', 'LI')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('AR', 'GICU', 'D', '120000', '', 'AS')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('AR', 'GICU', 'K', '', '410000', 'IN')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('GL', 'GICU', 'D', '510000', '', 'EX')
INSERT INTO [dbo].[PCMFILOGENERATEFINDOC] ([DocType], [DocTypeRef], [D/K], [Debit], [Credit], [AccountGroup]) VALUES ('GL', 'GICU', 'K', '', '130000', 'AS')
GO

INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'AR', 'SLS', 'SORD', 'PTRFINANCEHEAD', 'PTRSALESHEAD', 'CompanyID', 'CompanyID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'AR', 'SLS', 'SORD', 'PTRFINANCEHEAD', 'PTRSALESHEAD', 'CustomerID', 'CustomerID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'AR', 'SLS', 'SORD', 'PTRFINANCEHEAD', 'PTRSALESHEAD', 'BusinessUnit', 'BusinessUnit')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'AR', 'SLS', 'SORD', 'PTRFINANCEITEM', 'PTRSALESITEMS', 'GLAccountID', 'GLAccountID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'AR', 'SLS', 'SORD', 'PTRFINANCEITEM', 'PTRSALESITEMS', 'AmountCredit', 'NetAmount')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEHEAD', 'PTRFINANCEHEAD', 'CompanyID', 'CompanyID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEHEAD', 'PTRFINANCEHEAD', 'CustomerID', 'CustomerID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'GLAccountID', 'GLAccountID')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'AmountDebet', 'AmountDebet')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'AmountCredit', 'AmountCredit')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'ItemStatus', 'ItemStatus')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'RefDocID', 'DocNo')
INSERT INTO [dbo].[PCMBSDOCREFITEM] ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField], [ItemFieldRef]) VALUES ('FIN', 'PAY', 'FIN', 'AR', 'PTRFINANCEITEM', 'PTRFINANCEITEM', 'DocItemRef', 'DocItemID')
GO

INSERT INTO [dbo].[PHRPYPGRUP] ([PayrollGroup], [PayrollGroupDescription]) VALUES ('PG01', 'Monthly staff')
INSERT INTO [dbo].[PHRPYRESULT] ([CompanyID], [PayrollGroup], [RunPeriod], [EmployeeID], [GLAccount], [EmployeeArea], [CostCenter], [DKFlag], [Amount], [Currency]) VALUES ('PBX1', 'PG01', '202603', 'E001', '520000', 'JKT', 'CC01', 'D', 5000000, 'IDR')
INSERT INTO [dbo].[PHRPYRESULT] ([CompanyID], [PayrollGroup], [RunPeriod], [EmployeeID], [GLAccount], [EmployeeArea], [CostCenter], [DKFlag], [Amount], [Currency]) VALUES ('PBX1', 'PG01', '202603', 'E001', '110000', 'JKT', 'CC01', 'C', 5000000, 'IDR')
INSERT INTO [dbo].[PHRPYRESULT] ([CompanyID], [PayrollGroup], [RunPeriod], [EmployeeID], [GLAccount], [EmployeeArea], [CostCenter], [DKFlag], [Amount], [Currency]) VALUES ('PBX1', 'PG01', '202603', 'E002', '520000', 'JKT', 'CC01', 'D', 4000000, 'IDR')
INSERT INTO [dbo].[PHRPYRESULT] ([CompanyID], [PayrollGroup], [RunPeriod], [EmployeeID], [GLAccount], [EmployeeArea], [CostCenter], [DKFlag], [Amount], [Currency]) VALUES ('PBX1', 'PG01', '202603', 'E002', '110000', 'JKT', 'CC01', 'C', 4000000, 'IDR')
GO

INSERT INTO [dbo].[PTRSALESHEAD] ([DocNo], [DocType], [CompanyID], [CustomerID], [BusinessUnit]) VALUES ('SO26000001', 'SORD', 'PBX1', 'CUST01', 'BU01')
INSERT INTO [dbo].[PTRSALESITEMS] ([DocNo], [DocItemID], [GLAccountID], [Amount], [NetAmount], [TaxType], [Status]) VALUES ('SO26000001', 1, '410000', 1000000, 1000000, '2', '0')
INSERT INTO [dbo].[PTRSALESITEMS] ([DocNo], [DocItemID], [GLAccountID], [Amount], [NetAmount], [TaxType], [Status]) VALUES ('SO26000001', 2, '410000', 500000, 500000, '2', '0')
INSERT INTO [dbo].[PTRPURCHHEAD] ([DocNo], [DocType], [CompanyID], [CustomerID], [BusinessUnit]) VALUES ('PO26000001', 'PO', 'PBX1', 'SUPP01', 'BU01')
INSERT INTO [dbo].[PTRPURCHITEM] ([DocNo], [DocItemID], [GLAccountID], [Amount], [NetAmount], [TaxType], [Status]) VALUES ('PO26000001', 1, '130000', 2000000, 2000000, '1', '0')
GO

INSERT INTO [dbo].[PTRFINANCEHEAD] ([DocNo], [DocType], [DocDate], [DocStatus], [Description], [FiscalYear], [FiscalPeriod], [FiscalPeriodYear], [CompanyID], [BusinessUnit], [PostingDate], [Curency], [CustomerID], [InvoiceNumber], [FakturFlag], [FakturNumber], [ExternalID], [TransTypeRef], [DocTypeRef], [DocIDRef], [DocItemRef], [IntDocRef], [ProcessID], [DocTypeTo], [Regular], [StartDate], [EndDate], [RegularDate], [TotSalesRef], [TotInvoiceRef], [BalanceRef], [TotAmoPurc], [TotalDebet], [TotalCredit], [CreateBy], [CreateDate], [ChangeBy], [ChangeDate])
VALUES ('2500000001', 'GL', '20251231', '1', 'Demo draft journal', '2025', '12', '12-2025', 'PBX1', 'BU01', '20251231', 'IDR', '', '', '0', '', '', '', '', '', '', '', '', '', '0', '', '', '', 0, 0, 0, 0, 100000, 100000, 'system', '20251231000000', 'system', '20251231000000')
INSERT INTO [dbo].[PTRFINANCEITEM] ([DocNo], [DocItemID], [FiscalYear], [FiscalPeriod], [CompanyID], [BusinessUnit], [DKFlag], [AccountGroup], [GLAccountID], [Currency], [CompanyCurrency], [SubLedgerType], [SubLedgerID], [CostCenter], [ProductID], [AmountDebet], [AmountCredit], [AmountDebetCompCurr], [AmountCreditCompCurr], [ExchangeRate], [ItemStatus], [RefType], [RefDocID], [DocItemRef], [RefDocTr], [RefDocTy], [CreateBy], [CreateDate], [ChangeBy], [ChangeDate])
VALUES ('2500000001', 1, '2025', '12', 'PBX1', 'BU01', 'D', 'EX', '510000', 'IDR', 'IDR', '', '', 'CC01', '', 100000, 0, 100000, 0, 1, '0', '', '', '', '', '', 'system', '20251231000000', 'system', '20251231000000')
INSERT INTO [dbo].[PTRFINANCEITEM] ([DocNo], [DocItemID], [FiscalYear], [FiscalPeriod], [CompanyID], [BusinessUnit], [DKFlag], [AccountGroup], [GLAccountID], [Currency], [CompanyCurrency], [SubLedgerType], [SubLedgerID], [CostCenter], [ProductID], [AmountDebet], [AmountCredit], [AmountDebetCompCurr], [AmountCreditCompCurr], [ExchangeRate], [ItemStatus], [RefType], [RefDocID], [DocItemRef], [RefDocTr], [RefDocTy], [CreateBy], [CreateDate], [ChangeBy], [ChangeDate])
VALUES ('2500000001', 2, '2025', '12', 'PBX1', 'BU01', 'C', 'AS', '110000', 'IDR', 'IDR', '', '', 'CC01', '', 0, 100000, 0, 100000, 1, '0', '', '', '', '', '', 'system', '20251231000000', 'system', '20251231000000')
GO

-- PriveBex Finance database: tables and routines (T-SQL batches separated by GO).

CREATE TABLE [dbo].[PTRFINANCEHEAD] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [DocDate] VARCHAR(8) NULL,
    [DocStatus] VARCHAR(2) NULL,
    [Description] VARCHAR(200) NULL,
    [FiscalYear] VARCHAR(4) NULL,
    [FiscalPeriod] VARCHAR(2) NULL,
    [FiscalPeriodYear] VARCHAR(7) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [BusinessUnit] VARCHAR(10) NULL,
    [PostingDate] VARCHAR(8) NULL,
    [Curency] VARCHAR(3) NULL,
    [CustomerID] VARCHAR(20) NULL,
    [InvoiceNumber] VARCHAR(30) NULL,
    [FakturFlag] VARCHAR(1) NULL,
    [FakturNumber] VARCHAR(30) NULL,
    [ExternalID] VARCHAR(30) NULL,
    [TransTypeRef] VARCHAR(10) NULL,
    [DocTypeRef] VARCHAR(10) NULL,
    [DocIDRef] VARCHAR(20) NULL,
    [DocItemRef] VARCHAR(10) NULL,
    [IntDocRef] VARCHAR(20) NULL,
    [ProcessID] VARCHAR(8) NULL,
    [DocTypeTo] VARCHAR(10) NULL,
    [Regular] VARCHAR(1) NULL,
    [StartDate] VARCHAR(8) NULL,
    [EndDate] VARCHAR(8) NULL,
    [RegularDate] VARCHAR(2) NULL,
    [TotSalesRef] DECIMAL(22,2) NULL,
    [TotInvoiceRef] DECIMAL(22,2) NULL,
    [BalanceRef] DECIMAL(22,2) NULL,
    [TotAmoPurc] DECIMAL(22,2) NULL,
    [TotalDebet] DECIMAL(22,2) NULL,
    [TotalCredit] DECIMAL(22,2) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PTRFINANCEHEAD] PRIMARY KEY ([DocNo])
)
GO

CREATE TABLE [dbo].[PTRFINANCEITEM] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [FiscalYear] VARCHAR(4) NULL,
    [FiscalPeriod] VARCHAR(2) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [BusinessUnit] VARCHAR(10) NULL,
    [DKFlag] VARCHAR(1) NULL,
    [AccountGroup] VARCHAR(10) NULL,
    [GLAccountID] VARCHAR(20) NULL,
    [Currency] VARCHAR(3) NULL,
    [CompanyCurrency] VARCHAR(3) NULL,
    [SubLedgerType] VARCHAR(10) NULL,
    [SubLedgerID] VARCHAR(20) NULL,
    [CostCenter] VARCHAR(10) NULL,
    [ProductID] VARCHAR(20) NULL,
    [AmountDebet] DECIMAL(22,2) NULL,
    [AmountCredit] DECIMAL(22,2) NULL,
    [AmountDebetCompCurr] DECIMAL(22,2) NULL,
    [AmountCreditCompCurr] DECIMAL(22,2) NULL,
    [ExchangeRate] DECIMAL(22,2) NULL,
    [ItemStatus] VARCHAR(1) NULL,
    [RefType] VARCHAR(2) NULL,
    [RefDocID] VARCHAR(20) NULL,
    [DocItemRef] VARCHAR(10) NULL,
    [RefDocTr] VARCHAR(10) NULL,
    [RefDocTy] VARCHAR(10) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PTRFINANCEITEM] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[PTRFILOPOSTING] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [DocDate] VARCHAR(8) NULL,
    [DocStatus] VARCHAR(2) NULL,
    [FiscalYear] VARCHAR(4) NULL,
    [FiscalPeriod] VARCHAR(2) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [PostingDate] VARCHAR(8) NULL,
    [GLAccountID] VARCHAR(20) NULL,
    [BusinessUnit] VARCHAR(10) NULL,
    [Currency] VARCHAR(3) NULL,
    [SLID] VARCHAR(20) NULL,
    [SLType] VARCHAR(10) NULL,
    [CostCenter] VARCHAR(10) NULL,
    [AmountDebet] DECIMAL(22,2) NULL,
    [AmountCredit] DECIMAL(22,2) NULL,
    [AmountDebetCompCurr] DECIMAL(22,2) NULL,
    [AmountCreditCompCurr] DECIMAL(22,2) NULL,
    [CompanyCurrency] VARCHAR(3) NULL,
    [ItemStatus] VARCHAR(1) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PTRFILOPOSTING] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[PTRFICOMPACCBALANCE] (
    [CompanyID] VARCHAR(10) NOT NULL,
    [FiscalYear] VARCHAR(4) NOT NULL,
    [FiscalPeriod] VARCHAR(2) NOT NULL,
    [GlAccount] VARCHAR(20) NOT NULL,
    [BusinessUnit] VARCHAR(10) NOT NULL,
    [CostCenter] VARCHAR(10) NOT NULL,
    [SLID] VARCHAR(20) NOT NULL,
    [SLType] VARCHAR(10) NOT NULL,
    [Currency] VARCHAR(3) NULL,
    [CompanyCurrency] VARCHAR(3) NULL,
    [AmountDebet] DECIMAL(22,2) NULL,
    [AmountCredit] DECIMAL(22,2) NULL,
    [AmountDebetCompCurr] DECIMAL(22,2) NULL,
    [AmountCreditCompCurr] DECIMAL(22,2) NULL,
    [AmountBalance] DECIMAL(22,2) NULL,
    [AmountBalanceCompCurr] DECIMAL(22,2) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PTRFICOMPACCBALANCE] PRIMARY KEY ([CompanyID], [FiscalYear], [FiscalPeriod], [GlAccount], [BusinessUnit], [CostCenter], [SLID], [SLType])
)
GO

CREATE TABLE [dbo].[PTRACCCONTROL] (
    [CompanyID] VARCHAR(10) NOT NULL,
    [FiscalYear] VARCHAR(4) NOT NULL,
    [FiscalPeriod] VARCHAR(2) NOT NULL,
    [Status] VARCHAR(2) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PTRACCCONTROL] PRIMARY KEY ([CompanyID], [FiscalYear], [FiscalPeriod])
)
GO

CREATE TABLE [dbo].[PTRCLOSINGLOG] (
    [CompanyID] VARCHAR(10) NOT NULL,
    [Year] VARCHAR(4) NOT NULL,
    [Period] VARCHAR(2) NOT NULL,
    [Status] VARCHAR(1) NULL,
    [Log] VARCHAR(500) NULL,
    [RunningAt] VARCHAR(14) NULL,
    [RunningBy] VARCHAR(50) NULL,
    CONSTRAINT [PK_PTRCLOSINGLOG] PRIMARY KEY ([CompanyID], [Year], [Period])
)
GO

CREATE TABLE [dbo].[CFILOMASSPOSTLOGHEADER] (
    [ID] INT NOT NULL,
    [TableName] VARCHAR(50) NULL,
    [RunDate] VARCHAR(14) NULL,
    [Status] VARCHAR(2) NULL,
    [UserName] VARCHAR(50) NULL,
    CONSTRAINT [PK_CFILOMASSPOSTLOGHEADER] PRIMARY KEY ([ID])
)
GO

CREATE TABLE [dbo].[CFILOMASSPOSTLOGDETAIL] (
    [ID] INT NOT NULL,
    [DocNo] VARCHAR(20) NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [Status] VARCHAR(2) NULL,
    [Notes] VARCHAR(500) NULL,
    CONSTRAINT [PK_CFILOMASSPOSTLOGDETAIL] PRIMARY KEY ([ID], [DocNo])
)
GO

CREATE TABLE [dbo].[PCMFILOPOSTLOG] (
    [ProcessID] INT NOT NULL,
    [PostingDate] VARCHAR(8) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [ProcessTime] VARCHAR(8) NULL,
    [UserRun] VARCHAR(50) NULL,
    [DocProcessQty] INT NULL,
    CONSTRAINT [PK_PCMFILOPOSTLOG] PRIMARY KEY ([ProcessID])
)
GO

CREATE TABLE [dbo].[PCMFILOPOSTLOGDTL] (
    [ProcessID] INT NOT NULL,
    [Seq] INT NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [DocNo] VARCHAR(20) NULL,
    [Status] VARCHAR(1) NULL,
    [Notes] VARCHAR(500) NULL,
    [Date] VARCHAR(8) NULL,
    CONSTRAINT [PK_PCMFILOPOSTLOGDTL] PRIMARY KEY ([ProcessID], [Seq])
)
GO

CREATE TABLE [dbo].[PCMBSTRANSHEADER] (
    [TransType] VARCHAR(10) NOT NULL,
    [TableName] VARCHAR(50) NULL,
    CONSTRAINT [PK_PCMBSTRANSHEADER] PRIMARY KEY ([TransType])
)
GO

CREATE TABLE [dbo].[PCMBSTRANSLIST] (
    [TransType] VARCHAR(10) NOT NULL,
    [DocType] VARCHAR(10) NOT NULL,
    [Sequence] INT NOT NULL,
    [TableName] VARCHAR(50) NULL,
    CONSTRAINT [PK_PCMBSTRANSLIST] PRIMARY KEY ([TransType], [DocType], [Sequence])
)
GO

CREATE TABLE [dbo].[PCMBSTRANSTYPE] (
    [TransType] VARCHAR(10) NOT NULL,
    [CurrentID] VARCHAR(20) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PCMBSTRANSTYPE] PRIMARY KEY ([TransType])
)
GO

CREATE TABLE [dbo].[PCMBSENTERPRISENUMBERDOC] (
    [TableName] VARCHAR(50) NOT NULL,
    [FieldName] VARCHAR(50) NOT NULL,
    [CurrentID] VARCHAR(20) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PCMBSENTERPRISENUMBERDOC] PRIMARY KEY ([TableName], [FieldName])
)
GO

CREATE TABLE [dbo].[PCMBSPROCRUNDETAIL] (
    [ProcessID] VARCHAR(8) NOT NULL,
    [Sequence] INT NOT NULL,
    [TrasanctionType] VARCHAR(10) NULL,
    [DocumentType] VARCHAR(10) NULL,
    [DocumentID] VARCHAR(20) NULL,
    [ProcessStatus] VARCHAR(2) NULL,
    [CreateBy] VARCHAR(50) NULL,
    [CreateDate] VARCHAR(14) NULL,
    [ChangeBy] VARCHAR(50) NULL,
    [ChangeDate] VARCHAR(14) NULL,
    CONSTRAINT [PK_PCMBSPROCRUNDETAIL] PRIMARY KEY ([ProcessID], [Sequence])
)
GO

CREATE TABLE [dbo].[PCMBSDOCREFITEM] (
    [TransType] VARCHAR(10) NOT NULL,
    [DocType] VARCHAR(10) NOT NULL,
    [TransTypeRef] VARCHAR(10) NOT NULL,
    [DocTypeRef] VARCHAR(10) NOT NULL,
    [TableItem] VARCHAR(50) NOT NULL,
    [TableItemRef] VARCHAR(50) NOT NULL,
    [ItemField] VARCHAR(50) NOT NULL,
    [ItemFieldRef] VARCHAR(50) NULL,
    CONSTRAINT [PK_PCMBSDOCREFITEM] PRIMARY KEY ([TransType], [DocType], [TransTypeRef], [DocTypeRef], [TableItem], [TableItemRef], [ItemField])
)
GO

CREATE TABLE [dbo].[PCMFILOCOAGL] (
    [GlAccount] VARCHAR(20) NOT NULL,
    [Description] VARCHAR(100) NULL,
    [AccountClass] VARCHAR(10) NULL,
    [AccountType] VARCHAR(10) NULL,
    [AccountSubTyp] VARCHAR(10) NULL,
    CONSTRAINT [PK_PCMFILOCOAGL] PRIMARY KEY ([GlAccount])
)
GO

CREATE TABLE [dbo].[PCMFILOACCCOMPANY] (
    [CompanyID] VARCHAR(10) NOT NULL,
    [GlAccount] VARCHAR(20) NOT NULL,
    CONSTRAINT [PK_PCMFILOACCCOMPANY] PRIMARY KEY ([CompanyID], [GlAccount])
)
GO

CREATE TABLE [dbo].[PCMFILODEFAULTACCREF] (
    [Flag] VARCHAR(10) NOT NULL,
    [AccountID] VARCHAR(20) NULL,
    [AccountClass] VARCHAR(10) NULL,
    [DebitKredit] VARCHAR(1) NULL,
    CONSTRAINT [PK_PCMFILODEFAULTACCREF] PRIMARY KEY ([Flag])
)
GO

CREATE TABLE [dbo].[PCMFILOGENERATEFINDOC] (
    [DocType] VARCHAR(10) NOT NULL,
    [DocTypeRef] VARCHAR(10) NOT NULL,
    [D/K] VARCHAR(1) NOT NULL,
    [Debit] VARCHAR(20) NULL,
    [Credit] VARCHAR(20) NULL,
    [AccountGroup] VARCHAR(10) NULL,
    CONSTRAINT [PK_PCMFILOGENERATEFINDOC] PRIMARY KEY ([DocType], [DocTypeRef], [D/K])
)
GO

CREATE TABLE [dbo].[PCMEPGENPARAM] (
    [Parameter] VARCHAR(50) NOT NULL,
    [Value1] VARCHAR(100) NULL,
    [Value2] VARCHAR(100) NULL,
    CONSTRAINT [PK_PCMEPGENPARAM] PRIMARY KEY ([Parameter])
)
GO

CREATE TABLE [dbo].[PCMEPSYSACTMETH] (
    [RegionExec] VARCHAR(20) NOT NULL,
    [DllName] VARCHAR(100) NOT NULL,
    [Namespace] VARCHAR(100) NOT NULL,
    [ClassName] VARCHAR(100) NOT NULL,
    [MethodName] VARCHAR(100) NOT NULL,
    [MethodDesc] VARCHAR(200) NULL,
    CONSTRAINT [PK_PCMEPSYSACTMETH] PRIMARY KEY ([RegionExec], [DllName], [Namespace], [ClassName], [MethodName])
)
GO

CREATE TABLE [dbo].[PARAMETERNOVOUCHER] (
    [Kode] VARCHAR(10) NOT NULL,
    [GLAccount] VARCHAR(20) NULL,
    [PosisiAkun] VARCHAR(1) NULL,
    [FiscalYear] VARCHAR(4) NULL,
    [FiscalPeriod] VARCHAR(2) NULL,
    [LastID] VARCHAR(10) NULL,
    CONSTRAINT [PK_PARAMETERNOVOUCHER] PRIMARY KEY ([Kode])
)
GO

CREATE TABLE [dbo].[PHRPYPGRUP] (
    [PayrollGroup] VARCHAR(10) NOT NULL,
    [PayrollGroupDescription] VARCHAR(100) NULL,
    CONSTRAINT [PK_PHRPYPGRUP] PRIMARY KEY ([PayrollGroup])
)
GO

CREATE TABLE [dbo].[PHRPYRESULT] (
    [CompanyID] VARCHAR(10) NOT NULL,
    [PayrollGroup] VARCHAR(10) NOT NULL,
    [RunPeriod] VARCHAR(6) NOT NULL,
    [EmployeeID] VARCHAR(20) NOT NULL,
    [GLAccount] VARCHAR(20) NOT NULL,
    [EmployeeArea] VARCHAR(10) NULL,
    [CostCenter] VARCHAR(10) NULL,
    [DKFlag] VARCHAR(1) NULL,
    [Amount] DECIMAL(22,2) NULL,
    [Currency] VARCHAR(3) NULL,
    CONSTRAINT [PK_PHRPYRESULT] PRIMARY KEY ([CompanyID], [PayrollGroup], [RunPeriod], [EmployeeID], [GLAccount])
)
GO

CREATE TABLE [dbo].[PTRSALESHEAD] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [CustomerID] VARCHAR(20) NULL,
    [BusinessUnit] VARCHAR(10) NULL,
    CONSTRAINT [PK_PTRSALESHEAD] PRIMARY KEY ([DocNo])
)
GO

CREATE TABLE [dbo].[PTRSALESITEMS] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [GLAccountID] VARCHAR(20) NULL,
    [Amount] DECIMAL(22,2) NULL,
    [NetAmount] DECIMAL(22,2) NULL,
    [TaxType] VARCHAR(1) NULL,
    [Status] VARCHAR(1) NULL,
    CONSTRAINT [PK_PTRSALESITEMS] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[PTRPURCHHEAD] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocType] VARCHAR(10) NULL,
    [CompanyID] VARCHAR(10) NULL,
    [CustomerID] VARCHAR(20) NULL,
    [BusinessUnit] VARCHAR(10) NULL,
    CONSTRAINT [PK_PTRPURCHHEAD] PRIMARY KEY ([DocNo])
)
GO

CREATE TABLE [dbo].[PTRPURCHITEM] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [GLAccountID] VARCHAR(20) NULL,
    [Amount] DECIMAL(22,2) NULL,
    [NetAmount] DECIMAL(22,2) NULL,
    [TaxType] VARCHAR(1) NULL,
    [Status] VARCHAR(1) NULL,
    CONSTRAINT [PK_PTRPURCHITEM] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[PTRALLOCATION] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [MaterialID] VARCHAR(20) NULL,
    [StockAllocation] DECIMAL(22,2) NULL,
    [IsProductionPurchase] VARCHAR(4) NULL,
    [ItemStatus] VARCHAR(1) NULL,
    CONSTRAINT [PK_PTRALLOCATION] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[CMDSRV0004] (
    [DocNo] VARCHAR(20) NOT NULL,
    [DocItemID] INT NOT NULL,
    [MaterialID] VARCHAR(20) NULL,
    [MaterialRequired] VARCHAR(20) NULL,
    [Warehouse] VARCHAR(4) NULL,
    [Quantity] DECIMAL(22,2) NULL,
    [QtyPurchase] DECIMAL(22,2) NULL,
    [QtyReceive] DECIMAL(22,2) NULL,
    CONSTRAINT [PK_CMDSRV0004] PRIMARY KEY ([DocNo], [DocItemID])
)
GO

CREATE TABLE [dbo].[PCMBSUSERTOKEN] (
    [Token] VARCHAR(64) NOT NULL,
    [UserName] VARCHAR(50) NULL,
    [LangId] VARCHAR(2) NULL,
    CONSTRAINT [PK_PCMBSUSERTOKEN] PRIMARY KEY ([Token])
)
GO

CREATE TABLE [dbo].[PCMEPMESSAGE] (
    [MessageID] VARCHAR(6) NOT NULL,
    [LangId] VARCHAR(2) NOT NULL,
    [MessageType] VARCHAR(10) NULL,
    [MessageText] VARCHAR(500) NULL,
    CONSTRAINT [PK_PCMEPMESSAGE] PRIMARY KEY ([MessageID], [LangId])
)
GO

CREATE TABLE [dbo].[PCMFILOINVOICENO] (
    [FiscalYear] VARCHAR(4) NOT NULL,
    [DocType] VARCHAR(10) NOT NULL,
    [LastNo] INT NULL,
    CONSTRAINT [PK_PCMFILOINVOICENO] PRIMARY KEY ([FiscalYear], [DocType])
)
GO

CREATE TABLE [dbo].[PCMFILOFAKTURNO] (
    [FiscalYear] VARCHAR(4) NOT NULL,
    [DocType] VARCHAR(10) NOT NULL,
    [StartNo] INT NULL,
    [EndNo] INT NULL,
    [LastNo] INT NULL,
    CONSTRAINT [PK_PCMFILOFAKTURNO] PRIMARY KEY ([FiscalYear], [DocType])
)
GO
CREATE FUNCTION [dbo].[fn_formatdatetime](@Date DATETIME, @Format VARCHAR(10))
RETURNS VARCHAR(10)
AS
BEGIN
    RETURN CASE @Format WHEN 'yyyy' THEN CONVERT(VARCHAR(4), YEAR(@Date)) WHEN 'mm' THEN RIGHT('0' + CONVERT(VARCHAR(2), MONTH(@Date)), 2) END
END
GO

CREATE PROCEDURE [dbo].[DELETEDATAUTOJURNALPROFIT] @FiscalYear VARCHAR(4), @FiscalPeriod VARCHAR(2), @CompanyID VARCHAR(10), @GLEliminate VARCHAR(20), @GLEliminateEquity VARCHAR(20)
AS
BEGIN
    DELETE FROM PTRFILOPOSTING WHERE DocNo IN (SELECT DocNo FROM PTRFINANCEHEAD WHERE CompanyID = @CompanyID AND FiscalYear = @FiscalYear AND FiscalPeriod = @FiscalPeriod AND Description = 'Auto Jurnal Profit')
    DELETE FROM PTRFINANCEITEM WHERE DocNo IN (SELECT DocNo FROM PTRFINANCEHEAD WHERE CompanyID = @CompanyID AND FiscalYear = @FiscalYear AND FiscalPeriod = @FiscalPeriod AND Description = 'Auto Jurnal Profit')
    DELETE FROM PTRFINANCEHEAD WHERE CompanyID = @CompanyID AND FiscalYear = @FiscalYear AND FiscalPeriod = @FiscalPeriod AND Description = 'Auto Jurnal Profit'
END
GO

CREATE PROCEDURE [dbo].[PFILOGETACCCOMPCLOSING] @CompanyID VARCHAR(10), @FiscalYear VARCHAR(4), @FiscalPeriod VARCHAR(2)
AS
BEGIN
    DECLARE @LastYear VARCHAR(4) = dbo.fn_formatdatetime(DATEADD(mm, -1, CONVERT(DATETIME, @FiscalYear + @FiscalPeriod + '01')), 'yyyy')
    DECLARE @LastPeriod VARCHAR(2) = dbo.fn_formatdatetime(DATEADD(mm, -1, CONVERT(DATETIME, @FiscalYear + @FiscalPeriod + '01')), 'mm')
    SELECT CompanyID, GlAccount, COALESCE(BusinessUnit, '') AS BusinessUnit, COALESCE(CostCenter, '') AS CostCenter, COALESCE(SLID, '') AS SLID, COALESCE(SLType, '') AS SLType,
        COALESCE(Currency, '') AS Currency, COALESCE(CompanyCurrency, '') AS CompanyCurrency
    FROM PTRFICOMPACCBALANCE WHERE CompanyID = @CompanyID AND FiscalYear = @LastYear AND FiscalPeriod = @LastPeriod
    UNION
    SELECT CompanyID, GLAccountID AS GlAccount, COALESCE(BusinessUnit, '') AS BusinessUnit, COALESCE(CostCenter, '') AS CostCenter, COALESCE(SLID, '') AS SLID, COALESCE(SLType, '') AS SLType,
        COALESCE(Currency, '') AS Currency, COALESCE(CompanyCurrency, '') AS CompanyCurrency
    FROM PTRFILOPOSTING WHERE CompanyID = @CompanyID AND FiscalYear = @FiscalYear AND FiscalPeriod = @FiscalPeriod
END
GO

CREATE PROCEDURE [dbo].[PFILOGENERATEINVOICENO] @FiscalYear VARCHAR(4), @DocType VARCHAR(10)
AS
BEGIN
    UPDATE PCMFILOINVOICENO SET LastNo = LastNo + 1 WHERE FiscalYear = @FiscalYear AND DocType = @DocType
    SELECT @DocType + '/' + FiscalYear + '/' + RIGHT('00000' + CONVERT(VARCHAR(5), LastNo), 5) AS InvoiceNo
    FROM PCMFILOINVOICENO WHERE FiscalYear = @FiscalYear AND DocType = @DocType
END
GO

CREATE PROCEDURE [dbo].[PFILOGENERATEFAKTURNO] @FiscalYear VARCHAR(4), @DocType VARCHAR(10)
AS
BEGIN
    DECLARE @NextNo INT
    SELECT @NextNo = LastNo + 1 FROM PCMFILOFAKTURNO WHERE FiscalYear = @FiscalYear AND DocType = @DocType AND LastNo < EndNo
    UPDATE PCMFILOFAKTURNO SET LastNo = @NextNo WHERE FiscalYear = @FiscalYear AND DocType = @DocType AND @NextNo IS NOT NULL
    SELECT CASE WHEN @NextNo IS NULL THEN 'N' ELSE @FiscalYear + '.' + RIGHT('00000000' + CONVERT(VARCHAR(8), @NextNo), 8) END AS FakturNo
END
GO

CREATE PROCEDURE [dbo].[PFILOProfitBalance] @FiscalPeriod VARCHAR(2), @FiscalYear VARCHAR(4), @CompanyID VARCHAR(10)
AS
BEGIN
    SELECT COALESCE(p.BusinessUnit, '') AS BusinessUnit, COALESCE(p.CostCenter, '') AS CostCenter, COALESCE(p.Currency, '') AS Currency, COALESCE(p.CompanyCurrency, '') AS CompanyCurrency,
        SUM(p.AmountCredit - p.AmountDebet) AS Profit, SUM(p.AmountCreditCompCurr - p.AmountDebetCompCurr) AS ProfitComp
    FROM PTRFILOPOSTING AS p JOIN PCMFILOCOAGL AS coa ON coa.GlAccount = p.GLAccountID
    WHERE p.CompanyID = @CompanyID AND p.FiscalYear = @FiscalYear AND p.FiscalPeriod = @FiscalPeriod AND coa.AccountSubTyp IN ('IN', 'EX')
    GROUP BY COALESCE(p.BusinessUnit, ''), COALESCE(p.CostCenter, ''), COALESCE(p.Currency, ''), COALESCE(p.CompanyCurrency, '')
END
GO

CREATE PROCEDURE [dbo].[PFILOLABADITAHANAWALTAHUN] @GLLabaDitahan VARCHAR(20), @GLIkhtisar VARCHAR(20), @FiscalYear VARCHAR(4), @FiscalPeriod VARCHAR(2)
AS
BEGIN
    DECLARE @LastYear VARCHAR(4) = dbo.fn_formatdatetime(DATEADD(mm, -1, CONVERT(DATETIME, @FiscalYear + @FiscalPeriod + '01')), 'yyyy')
    DECLARE @LastPeriod VARCHAR(2) = dbo.fn_formatdatetime(DATEADD(mm, -1, CONVERT(DATETIME, @FiscalYear + @FiscalPeriod + '01')), 'mm')
    DECLARE @Balance DECIMAL(22,2), @BalanceComp DECIMAL(22,2), @Debit DECIMAL(22,2), @DebitComp DECIMAL(22,2), @Credit DECIMAL(22,2), @CreditComp DECIMAL(22,2)
    DECLARE @IkhtisarBalance DECIMAL(22,2), @IkhtisarBalanceComp DECIMAL(22,2), @IkhtisarDebit DECIMAL(22,2), @IkhtisarDebitComp DECIMAL(22,2), @IkhtisarCredit DECIMAL(22,2), @IkhtisarCreditComp DECIMAL(22,2)
    SELECT @Balance = SUM(AmountBalance), @BalanceComp = SUM(AmountBalanceCompCurr), @Debit = SUM(AmountDebet), @DebitComp = SUM(AmountDebetCompCurr),
        @Credit = SUM(AmountCredit), @CreditComp = SUM(AmountCreditCompCurr)
    FROM PTRFICOMPACCBALANCE WHERE GlAccount = @GLLabaDitahan AND FiscalYear = @LastYear AND FiscalPeriod = @LastPeriod
    SELECT @IkhtisarBalance = SUM(AmountBalance), @IkhtisarBalanceComp = SUM(AmountBalanceCompCurr), @IkhtisarDebit = SUM(AmountDebet), @IkhtisarDebitComp = SUM(AmountDebetCompCurr),
        @IkhtisarCredit = SUM(AmountCredit), @IkhtisarCreditComp = SUM(AmountCreditCompCurr)
    FROM PTRFICOMPACCBALANCE WHERE GlAccount = @GLIkhtisar AND FiscalYear = @LastYear AND FiscalPeriod = @LastPeriod
    SELECT COALESCE(@Balance, 0) AS AmountBalanceLast, COALESCE(@BalanceComp, 0) AS AmountBalanceLastComp, COALESCE(@Debit, 0) AS AmountDebitLast,
        COALESCE(@DebitComp, 0) AS AmountDebitLastComp, COALESCE(@Credit, 0) AS AmountCreditLast, COALESCE(@CreditComp, 0) AS AmountCreditLastComp,
        COALESCE(@IkhtisarBalance, 0) AS AmountIkhitsarBalanceLast, COALESCE(@IkhtisarBalanceComp, 0) AS AmountIkhitsarBalanceLastComp,
        COALESCE(@IkhtisarDebit, 0) AS AmountIkhitsarDebitLast, COALESCE(@IkhtisarDebitComp, 0) AS AmountIkhitsarDebitLastComp,
        COALESCE(@IkhtisarCredit, 0) AS AmountIkhitsarCreditLast, COALESCE(@IkhtisarCreditComp, 0) AS AmountIkhitsarCreditLastComp
END
GO

CREATE PROCEDURE [dbo].[PRPTPYPOSTTOGLTOFINANCE] @CompanyID VARCHAR(10), @PayGroup VARCHAR(10), @EmployeeArea VARCHAR(10), @CostCenter VARCHAR(10), @EmployeeID VARCHAR(20),
    @RunPeriod VARCHAR(6), @MenuID VARCHAR(20), @UserID VARCHAR(50), @Flag VARCHAR(1), @PostingDate VARCHAR(8)
AS
BEGIN
    DECLARE @SumDebet DECIMAL(22,2), @SumCredit DECIMAL(22,2)
    SELECT @SumDebet = SUM(CASE WHEN DKFlag = 'D' THEN Amount ELSE 0 END), @SumCredit = SUM(CASE WHEN DKFlag = 'C' THEN Amount ELSE 0 END)
    FROM PHRPYRESULT WHERE CompanyID = @CompanyID AND PayrollGroup = @PayGroup AND RunPeriod = @RunPeriod
        AND (@EmployeeArea = '' OR EmployeeArea = @EmployeeArea) AND (@CostCenter = '' OR CostCenter = @CostCenter) AND (@EmployeeID = '' OR EmployeeID = @EmployeeID)
    SELECT GLAccount AS gl_account, Currency AS currency, SUM(CASE WHEN DKFlag = 'D' THEN Amount ELSE 0 END) AS D, SUM(CASE WHEN DKFlag = 'C' THEN Amount ELSE 0 END) AS C,
        SUBSTRING(@RunPeriod, 5, 2) + '-' + LEFT(@RunPeriod, 4) AS FiscalPeriodYear, @SumDebet AS SumDebet, @SumCredit AS SumCredit
    FROM PHRPYRESULT WHERE CompanyID = @CompanyID AND PayrollGroup = @PayGroup AND RunPeriod = @RunPeriod
        AND (@EmployeeArea = '' OR EmployeeArea = @EmployeeArea) AND (@CostCenter = '' OR CostCenter = @CostCenter) AND (@EmployeeID = '' OR EmployeeID = @EmployeeID)
    GROUP BY GLAccount, Currency
END
GO

-- OSCdb: the tables, columns and stored procedures that WcfServiceQuery and XML2MSS use.
CREATE TABLE ScCurrency (CurrencyId int NOT NULL PRIMARY KEY, CurrencyIntlSymbol nvarchar(3));
CREATE TABLE ScStore (StoreId int NOT NULL PRIMARY KEY, StoreCode nvarchar(10), StoreType char(1), StoreCurrencyId int);
CREATE TABLE ScTerminal (TerminalId int NOT NULL PRIMARY KEY, StoreId int, TerminalNumber nvarchar(10), ServerName nvarchar(50), IsDeleted char(1));
CREATE TABLE ScEmployee (EmployeeId int NOT NULL PRIMARY KEY, LogName nvarchar(20), StoreId int);
CREATE TABLE ScTogTree (TogTreeId int NOT NULL PRIMARY KEY, TurnOverGroup nvarchar(10), TogLevelId int);
CREATE TABLE ScExternalReasonDesc (ExternalReasonId int NOT NULL, LanguageId int NOT NULL, ExternalReasonDesc nvarchar(100), PRIMARY KEY (ExternalReasonId, LanguageId));
CREATE TABLE ScTransaction (StoreId int NOT NULL, TerminalId int NOT NULL, BusinessDate datetime NOT NULL, TransactionNumber decimal(18,0) NOT NULL, OccurrenceNumber smallint NOT NULL, TransactionStatusId int, EmployeeId int, Total decimal(18,2), PRIMARY KEY (StoreId, TerminalId, BusinessDate, TransactionNumber, OccurrenceNumber));
CREATE TABLE ScLoyaltyCampaign (CampaignId int NOT NULL PRIMARY KEY, StoreId int, Description nvarchar(100), StartDate datetime, EndDate datetime);
CREATE TABLE OESI_StoreAdapter (StoreId int NOT NULL PRIMARY KEY, StoreXID nvarchar(50), StoreCode nvarchar(10), StoreType char(1));
CREATE TABLE OESI_TerminalAdapter (TerminalId int NOT NULL PRIMARY KEY, TerminalXID nvarchar(50), TerminalCode nvarchar(10));
CREATE TABLE OESI_EmployeeAdapter (EmployeeId int NOT NULL PRIMARY KEY, EmployeeXID nvarchar(50), EmployeeNr nvarchar(10));
CREATE TABLE OESI_ExternalTender (ExternalTenderXID nvarchar(50) NOT NULL PRIMARY KEY, ExternalTenderCode nvarchar(10));
CREATE TABLE OESI_CurrencyAdapter (CurrencyCode nvarchar(3) NOT NULL PRIMARY KEY, CurrencyXID nvarchar(50));
CREATE TABLE OESI_TaxAdapter (TaxId int NOT NULL PRIMARY KEY, TaxXID nvarchar(50), TaxCode nvarchar(10));
CREATE TABLE OESI_TogTreeAdapter (TogTreeId int NOT NULL PRIMARY KEY, TogTreeXID nvarchar(50));
CREATE TABLE OESI_ExternalReasonAdapter (ExternalReasonId int NOT NULL PRIMARY KEY, ExternalReasonXID nvarchar(50), ExternalReasonCode nvarchar(10), ReasonCategoryId int);
GO
CREATE PROCEDURE PrefetchTransactionInfo
	@pi_StoreId int, @pi_TerminalId int, @pd_BusinessDate datetime, @pn_TransactionNumber decimal(18,0), @pi_OccurrenceNumber smallint
AS
	SELECT	StoreId, TerminalId, BusinessDate, TransactionNumber, OccurrenceNumber, TransactionStatusId, EmployeeId, Total
	FROM	ScTransaction
	WHERE	StoreId = @pi_StoreId
	AND		TerminalId = @pi_TerminalId
	AND		BusinessDate = @pd_BusinessDate
	AND		TransactionNumber = @pn_TransactionNumber
	AND		OccurrenceNumber = @pi_OccurrenceNumber
	FOR XML RAW('Transaction')
GO
CREATE PROCEDURE PrefetchStoreEmployee
	@pi_StoreId int, @pi_TerminalId int, @pd_BusinessDate datetime, @pn_TransactionNumber decimal(18,0), @pi_OccurrenceNumber smallint
AS
	SELECT	EmployeeId, LogName, StoreId
	FROM	ScEmployee
	WHERE	StoreId = @pi_StoreId
	ORDER BY EmployeeId
	FOR XML RAW('Employee')
GO
CREATE PROCEDURE PrefetchLoyaltyCampaign
	@pi_StoreId int, @pi_TerminalId int, @pd_BusinessDate datetime, @pn_TransactionNumber decimal(18,0), @pi_OccurrenceNumber smallint
AS
	SELECT	CampaignId, StoreId, Description, StartDate, EndDate
	FROM	ScLoyaltyCampaign
	WHERE	StoreId = @pi_StoreId
	AND		StartDate <= @pd_BusinessDate
	AND		EndDate >= @pd_BusinessDate
	ORDER BY CampaignId
	FOR XML RAW('LoyaltyCampaign')
GO

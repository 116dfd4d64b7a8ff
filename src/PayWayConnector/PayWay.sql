-- PayWay connector schema for the Infiniti database: the payment table and the two stored
-- procedures that CreatePaymentUI and CheckPayment call.
CREATE TABLE PayWay_Payment (
	RequestPaymentId uniqueidentifier NOT NULL PRIMARY KEY,
	PayWaySingleUseToken nvarchar(255) NOT NULL,
	Description nvarchar(max) NULL,
	PaymentReference nvarchar(255) NULL,
	CustomerAddress nvarchar(255) NULL,
	CustomerAddress2 nvarchar(255) NULL,
	CustomerReceiptAddress nvarchar(255) NULL,
	SurchargeRates nvarchar(255) NULL,
	Log_Guid uniqueidentifier NULL,
	TransactionStatus nvarchar(50) NOT NULL,
	BusinessUnitGuid uniqueidentifier NOT NULL,
	Portal bit NOT NULL,
	PortalSave bit NOT NULL,
	-- Set from PayWay's notification once the payment is processed
	PaymentAmount decimal(18, 2) NULL,
	SettlementDate nvarchar(50) NULL,
	ResponseCode nvarchar(10) NULL,
	ResponseText nvarchar(255) NULL,
	SummaryCode nvarchar(10) NULL,
	SummaryText nvarchar(255) NULL,
	ProcessedDateUTC datetime NULL,
	ReceiptNumber nvarchar(50) NULL
)
GO

CREATE PROCEDURE spPayWay_CreatePayment
	@RequestPaymentId uniqueidentifier,
	@PayWaySingleUseToken nvarchar(255),
	@Description nvarchar(max),
	@PaymentReference nvarchar(255) = NULL,
	@CustomerAddress nvarchar(255) = NULL,
	@CustomerAddress2 nvarchar(255) = NULL,
	@CustomerReceiptAddress nvarchar(255) = NULL,
	@SurchargeRates nvarchar(255) = NULL,
	@Log_Guid uniqueidentifier,
	@TransactionStatus nvarchar(50),
	@BusinessUnitGuid uniqueidentifier,
	@Portal bit,
	@PortalSave bit
AS
	SET NOCOUNT ON;
	INSERT INTO PayWay_Payment (RequestPaymentId, PayWaySingleUseToken, Description, PaymentReference,
		CustomerAddress, CustomerAddress2, CustomerReceiptAddress, SurchargeRates, Log_Guid,
		TransactionStatus, BusinessUnitGuid, Portal, PortalSave)
	VALUES (@RequestPaymentId, @PayWaySingleUseToken, @Description, @PaymentReference,
		@CustomerAddress, @CustomerAddress2, @CustomerReceiptAddress, @SurchargeRates, @Log_Guid,
		@TransactionStatus, @BusinessUnitGuid, @Portal, @PortalSave);
GO

CREATE PROCEDURE spPayWay_GetPayment
	@RequestPaymentId uniqueidentifier
AS
	SET NOCOUNT ON;
	SELECT PaymentReference, PaymentAmount, SettlementDate, ResponseCode, ResponseText,
		SummaryCode, SummaryText, ProcessedDateUTC, ReceiptNumber, TransactionStatus
	FROM PayWay_Payment
	WHERE RequestPaymentId = @RequestPaymentId;
GO

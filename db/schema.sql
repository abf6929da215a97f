-- velvoVel database: the tables and columns that the repositories and Global read and write, and the four stored
-- procedures. T-SQL for SQL Server (case-insensitive collation, e.g. SQL_Latin1_General_CP1_CI_AS); the SQL Server
-- stand-in of stubs/SqlServer runs it too. Dates are strings in the formats the code writes.

CREATE TABLE user_master (
  UserID int NOT NULL PRIMARY KEY, MobileNo varchar(30) NULL, fname nvarchar(100) NULL, lname nvarchar(100) NULL,
  isLatinText int NULL, Token varchar(500) NULL, Model varchar(100) NULL, isMBUser int NULL, AppVersion varchar(20) NULL,
  email varchar(200) NULL, isEmailValid bit NULL, status varchar(20) NULL);
CREATE TABLE wallets (
  UserID int NOT NULL UNIQUE, AcctNo int NOT NULL UNIQUE, Number varchar(50) NULL,
  MaxBalanceAmount decimal(19,4) NULL, AllowSuppCashWithdrawal bit NULL);
CREATE TABLE User_Cards (
  ID int IDENTITY(1,1) PRIMARY KEY, CardID int NOT NULL, AcctNo int NOT NULL, CardNumber varchar(256) NOT NULL,
  Status varchar(20) NOT NULL, ProductReference varchar(20) NULL, CVC varchar(256) NULL, CSC_AcctNumber varchar(50) NULL,
  PassCode varchar(50) NULL, ExpiryDate varchar(10) NULL, shipmentStatus varchar(10) NULL,
  AllowATM bit NULL, AllowPOS bit NULL, AllowOnline bit NULL, AllowInternational bit NULL, AllowLocal bit NULL,
  AllowLimit bit NULL, Stopped bit NULL, LimitAmount decimal(19,4) NULL,
  ECommFrequency_Occurences int NULL, ECommFNSFrequency_Occurences int NULL,
  ECommFrequency_Hours int NULL, ECommFNSFrequency_Hours int NULL);
CREATE UNIQUE INDEX UX_User_Cards_OneActive ON User_Cards(AcctNo) WHERE Status = 'Active';
CREATE TABLE Notifications_type (typeID int NOT NULL PRIMARY KEY, Description varchar(100) NULL);
CREATE TABLE Users_NotificationException (
  id int IDENTITY(1,1) PRIMARY KEY, Flag int NULL, UserID int NULL, status varchar(20) NULL);
CREATE TABLE Transactions (
  ID int IDENTITY(1,1) PRIMARY KEY, TranID int NOT NULL, TranSimID bigint NOT NULL,
  [Type] varchar(50) NULL, Status varchar(20) NOT NULL, SenderID int NULL, ReceiverID bigint NULL, MerchantUserID bigint NULL,
  SenderName nvarchar(200) NULL, ReceiverName nvarchar(200) NULL, SenderAccount varchar(50) NULL, ReceiverAccount varchar(50) NULL,
  SenderPhone varchar(30) NULL, ReceiverPhone varchar(30) NULL, SenderLocation nvarchar(200) NULL, ReceiverLocation nvarchar(200) NULL,
  SenderBankID varchar(50) NULL, ReceiverBankID varchar(50) NULL, Amount decimal(19,4) NULL, Tips decimal(19,4) NULL,
  Currency varchar(3) NULL, DrAmount decimal(19,4) NULL, CrAmount decimal(19,4) NULL, DrCurrency varchar(3) NULL,
  CrCurrency varchar(3) NULL, Rate decimal(18,8) NULL, CrossRate decimal(18,8) NULL, DrCharge decimal(19,4) NULL,
  CrCharge decimal(19,4) NULL, AuthenticationCode varchar(50) NULL, ChannelID int NULL,
  TimeStampCreated varchar(15) NULL, TimeStampTreated varchar(15) NULL, ReferenceNo varchar(50) NULL,
  ErrCode int NULL, ErrDesc nvarchar(1000) NULL, ReasonForTransfer nvarchar(200) NULL, Comments nvarchar(1000) NULL,
  isReconciled int NULL);
CREATE INDEX IX_Transactions_TranID ON Transactions(TranID);
CREATE INDEX IX_Transactions_TranSimID ON Transactions(TranSimID);
CREATE TABLE Transactions_AdditionalInfo (
  ID int IDENTITY(1,1) PRIMARY KEY, TranSimID bigint NOT NULL, AdditionalInfo nvarchar(max) NULL,
  DateCreated varchar(15) NULL, SuppID int NULL);
CREATE TABLE User_Credit_Transaction (
  ID int IDENTITY(1,1) PRIMARY KEY, Trx_ID int NOT NULL, [Type] varchar(10) NOT NULL,
  ValueOfCredit decimal(19,4) NOT NULL, AvailableAmount decimal(19,4) NOT NULL, DateCreated varchar(15) NOT NULL);
CREATE TABLE User_Balance (
  UserID int NOT NULL PRIMARY KEY, WS_DrBalance decimal(19,4) NULL DEFAULT 0, WS_CrBalance decimal(19,4) NULL DEFAULT 0,
  HeldBalance decimal(19,4) NOT NULL DEFAULT 0, CreditLimit decimal(19,4) NOT NULL DEFAULT 0, DateChanged varchar(15) NULL);
CREATE TABLE Merchant_Balance (
  MerchantID int NOT NULL PRIMARY KEY, WS_DrBalance decimal(19,4) NULL DEFAULT 0, WS_CrBalance decimal(19,4) NULL DEFAULT 0,
  DateChanged varchar(15) NULL);
CREATE TABLE SysAccounts (
  id int IDENTITY(1,1) PRIMARY KEY, Description varchar(100) NOT NULL, AccountNo varchar(50) NOT NULL,
  Balance decimal(19,4) NOT NULL DEFAULT 0, Status varchar(20) NULL, DateChanged varchar(15) NULL);
CREATE TABLE SystemIDs (LastTransactionID int NOT NULL);
CREATE TABLE sysconfig (
  ID decimal(18,0) NOT NULL PRIMARY KEY, MPNbrOfTrxCardMiniStatement int NOT NULL,
  TranSimulationTimeMinutely smallint NULL, MaxInwardTranSimulationTimeMinutely smallint NULL,
  mobileNbrsToAlert varchar(500) NULL, emailsToAlert varchar(500) NULL, CVCValidationWaitMilliSec int NULL,
  MPMinimumCardHeldAmount decimal(19,4) NULL, resetPINRequests_DaysFrequency int NULL);
CREATE TABLE user_cards_cvcvalidation (
  ID int IDENTITY(1,1) PRIMARY KEY, AcctNo int NULL, CVC varchar(256) NOT NULL, Status varchar(20) NOT NULL,
  DateCreated varchar(17) NOT NULL);
CREATE TABLE Holiday ([Date] varchar(8) NOT NULL PRIMARY KEY);
CREATE TABLE User_Cards_Requests (
  ID int IDENTITY(1,1) PRIMARY KEY, UserID int NOT NULL, Event varchar(50) NOT NULL, CardID int NOT NULL,
  Status varchar(20) NOT NULL, DateRequested varchar(12) NULL,
  ProductReference varchar(20) NULL, ChannelID int NULL, DateCreated varchar(17) NULL, DateTreated varchar(17) NULL);
CREATE TABLE User_CardPIN (
  ID int IDENTITY(1,1) PRIMARY KEY, UserID int NOT NULL, CardNumber varchar(256) NULL,
  OldPin varchar(256) NULL, NewPIN varchar(256) NULL, DateCreated varchar(12) NOT NULL);
CREATE TABLE User_Cards_ChangePINRequest (
  ID int IDENTITY(1,1) PRIMARY KEY, UserID int NOT NULL, DateCreated varchar(17) NOT NULL);
CREATE TABLE User_Cards_MerchantBlacklist (
  ID int IDENTITY(1,1) PRIMARY KEY, CardID int NOT NULL, MCC int NOT NULL, MerchantName nvarchar(200) NOT NULL,
  Status varchar(20) NOT NULL, BOStatus varchar(20) NULL, DateCreated varchar(17) NULL, DateModified varchar(17) NULL);
CREATE TABLE Transaction_ChargingOption (
  id int IDENTITY(1,1) PRIMARY KEY, tranSimID bigint NOT NULL, OperationId int NULL,
  FeePercentageOnSender decimal(9,4) NULL, FeePercentageOnReceiver decimal(9,4) NULL,
  FlatFeeOnSender decimal(19,4) NULL, FlatFeeOnReceiver decimal(19,4) NULL);

-- Read by Global
CREATE TABLE CardConfig (
  resetPINRequests_DaysFrequency int NOT NULL, changePIN_HoursFrequency int NOT NULL,
  changePIN_MinutesFrequency_OnFirstCall int NOT NULL, ExpectedWaitingTimeForPINSMS int NOT NULL,
  ReversalTimeFrame_Minutes int NOT NULL);
CREATE TABLE CardEvents_Schedule (
  Day varchar(10) NOT NULL PRIMARY KEY, Journee1 varchar(5) NOT NULL, Journee2 varchar(5) NOT NULL,
  ChangePINStarting varchar(5) NOT NULL, ChangePINEnding varchar(5) NOT NULL, isWeekend bit NOT NULL);
CREATE TABLE ISOCurrency (
  id int NOT NULL PRIMARY KEY, ISOCode varchar(3) NOT NULL, Description varchar(100) NOT NULL,
  [Precision] varchar(2) NOT NULL, AlphaCode varchar(3) NOT NULL);
CREATE TABLE ISOCountry (
  _2DAlphaCode varchar(2) NOT NULL PRIMARY KEY, _3DAlphaCode varchar(3) NOT NULL, description varchar(100) NOT NULL);
CREATE TABLE Currency_CollateralCrossRate (
  ISOCurrencyFrom varchar(3) NOT NULL, ISOCurrencyTo varchar(3) NOT NULL, CollateralCrossRate_Perc decimal(9,4) NOT NULL);
CREATE TABLE Merchant_Master (
  MerchantID int NOT NULL PRIMARY KEY, MerchantName nvarchar(200) NOT NULL, Description nvarchar(200) NULL,
  WalletNumber varchar(50) NOT NULL);
CREATE TABLE MerchantSO (
  MerchantID int NOT NULL PRIMARY KEY, Commission decimal(19,4) NOT NULL, CommissionLimit decimal(19,4) NOT NULL DEFAULT 0,
  isStaticCommission bit NOT NULL, CommissionAgreementEffectDate varchar(8) NULL, CommissionExpiryDate varchar(8) NULL);
CREATE TABLE DynamicText (
  ID int IDENTITY(1,1) PRIMARY KEY, Form varchar(50) NOT NULL, Functions varchar(100) NOT NULL,
  CurrentText nvarchar(1000) NOT NULL, IsLatin int NOT NULL);
CREATE TABLE ModuleNotification (
  id int IDENTITY(1,1) PRIMARY KEY, module_name varchar(50) NOT NULL, subject nvarchar(200) NULL, body nvarchar(max) NULL,
  priority int NOT NULL, date varchar(17) NOT NULL, isNotificationPopUp bit NOT NULL, isRead bit NOT NULL);

-- The fee schedule read by GetTrxFees
CREATE TABLE TransactionType (ID int NOT NULL PRIMARY KEY, [Type] varchar(50) NOT NULL);
CREATE TABLE OperationOption (OperationId int NOT NULL PRIMARY KEY, OperationType varchar(20) NOT NULL);
CREATE TABLE Merchant_TransactionFee (
  ID int IDENTITY(1,1) PRIMARY KEY, TranType_id int NOT NULL, MerchantID int NOT NULL DEFAULT 0,
  PercentageFee decimal(9,4) NOT NULL, FlatFee decimal(19,4) NOT NULL, Status varchar(20) NOT NULL,
  DateCreated varchar(17) NULL, OperationId int NOT NULL);
GO

-- Balance = what was credited less what was debited to the wallet.
CREATE PROCEDURE GetUserBalanceNew @UserID int
AS
select coalesce(WS_CrBalance, 0) - coalesce(WS_DrBalance, 0) as Balance, HeldBalance, CreditLimit
from User_Balance where UserID = @UserID
GO

CREATE PROCEDURE CheckPayerLimit @UserID int, @TransactionType varchar(50), @Amount decimal(19,4), @ChannelID int,
  @Country2DAlphaCode varchar(2), @MCC varchar(10), @MerchantName nvarchar(200), @CardID int
AS
select case when exists (select ID from User_Cards_MerchantBlacklist
                         where CardID = @CardID and MCC = @MCC and MerchantName = @MerchantName and Status = 'Active')
            then 'UserMerchantBlacklisted' else 'LimitOK' end as Result
GO

-- The fee rows of the transaction's type for its receiving merchant (MerchantID 0: every merchant), taken from the
-- transaction @tranId (a Transactions.TranID) or from @Type / @ReceiverId; one row with FeePercentage -1 when none applies.
CREATE PROCEDURE GetTrxFees @tranId int, @Type varchar(50) = NULL, @ReceiverId int = NULL, @Amount decimal(19,4) = NULL,
  @DrAmount decimal(19,4) = NULL, @CrAmount decimal(19,4) = NULL
AS
select f.PercentageFee as FeePercentage, f.FlatFee, o.OperationId as OperationID, o.OperationType
from Merchant_TransactionFee f
inner join TransactionType tt on tt.ID = f.TranType_id
inner join OperationOption o on o.OperationId = f.OperationId
where f.Status = 'Active'
  and tt.[Type] = coalesce((select top 1 [Type] from Transactions where TranID = @tranId), @Type)
  and f.MerchantID in (0, coalesce((select top 1 ReceiverID from Transactions where TranID = @tranId), @ReceiverId))
union all
select -1, 0, 0, ''
where not exists (select f.ID from Merchant_TransactionFee f
                  inner join TransactionType tt on tt.ID = f.TranType_id
                  where f.Status = 'Active'
                    and tt.[Type] = coalesce((select top 1 [Type] from Transactions where TranID = @tranId), @Type)
                    and f.MerchantID in (0, coalesce((select top 1 ReceiverID from Transactions where TranID = @tranId), @ReceiverId)))
GO

-- The card that made the card transaction and the merchant stored with it by PushTransaction.
CREATE PROCEDURE GetMCCAndMerchantName @TranSimID bigint
AS
select top 1 uc.CardID,
  JSON_VALUE(ai.AdditionalInfo, '$.merchantDetails.MerchantType') as MerchantType,
  JSON_VALUE(ai.AdditionalInfo, '$.merchantDetails.CardAcceptorNameAndLocation.InstitutionMerchantNameConsumerName') as MerchantName
from Transactions t
inner join Transactions_AdditionalInfo ai on ai.TranSimID = t.TranSimID
inner join wallets w on w.UserID = t.SenderID
inner join User_Cards uc on uc.AcctNo = w.AcctNo and uc.ProductReference = JSON_VALUE(ai.AdditionalInfo, '$.ProductReference')
where t.TranSimID = @TranSimID and t.[Type] like 'C\_%' escape '\'
order by uc.ID desc
GO

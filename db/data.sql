-- velvoVel reference rows: what the jobs need to run, no more.

INSERT INTO sysconfig (ID, MPNbrOfTrxCardMiniStatement, TranSimulationTimeMinutely, MaxInwardTranSimulationTimeMinutely,
  mobileNbrsToAlert, emailsToAlert, CVCValidationWaitMilliSec, MPMinimumCardHeldAmount, resetPINRequests_DaysFrequency)
VALUES (1, 10, 0, 0, '', 'operations@velvovel.local', 5000, 10.00, 1);
INSERT INTO SystemIDs (LastTransactionID) VALUES (1000);
INSERT INTO SysAccounts (Description, AccountNo, Balance, Status, DateChanged) VALUES ('Fees', 'FEES-0001', 0, 'Active', '');

-- The card processor (CSC): the merchant on the other side of every card transaction.
INSERT INTO Merchant_Master (MerchantID, MerchantName, Description, WalletNumber) VALUES (900, 'CSC', 'Card processor', 'M900');
INSERT INTO Merchant_Balance (MerchantID, WS_DrBalance, WS_CrBalance, DateChanged) VALUES (900, 0, 0, '');

INSERT INTO ISOCurrency (id, ISOCode, Description, [Precision], AlphaCode) VALUES (1, '978', 'Euro', '2', 'EUR');
INSERT INTO ISOCurrency (id, ISOCode, Description, [Precision], AlphaCode) VALUES (2, '840', 'US Dollar', '2', 'USD');
INSERT INTO ISOCurrency (id, ISOCode, Description, [Precision], AlphaCode) VALUES (3, '826', 'Pound Sterling', '2', 'GBP');
INSERT INTO ISOCountry (_2DAlphaCode, _3DAlphaCode, description) VALUES ('FR', 'FRA', 'France');
INSERT INTO ISOCountry (_2DAlphaCode, _3DAlphaCode, description) VALUES ('DE', 'DEU', 'Germany');
INSERT INTO ISOCountry (_2DAlphaCode, _3DAlphaCode, description) VALUES ('GB', 'GBR', 'United Kingdom');
INSERT INTO ISOCountry (_2DAlphaCode, _3DAlphaCode, description) VALUES ('US', 'USA', 'United States');
INSERT INTO Currency_CollateralCrossRate (ISOCurrencyFrom, ISOCurrencyTo, CollateralCrossRate_Perc) VALUES ('978', '978', 0);
INSERT INTO Currency_CollateralCrossRate (ISOCurrencyFrom, ISOCurrencyTo, CollateralCrossRate_Perc) VALUES ('840', '978', 1.5);
INSERT INTO Currency_CollateralCrossRate (ISOCurrencyFrom, ISOCurrencyTo, CollateralCrossRate_Perc) VALUES ('826', '978', 1.5);

-- Card rules.
INSERT INTO CardConfig (resetPINRequests_DaysFrequency, changePIN_HoursFrequency, changePIN_MinutesFrequency_OnFirstCall,
  ExpectedWaitingTimeForPINSMS, ReversalTimeFrame_Minutes) VALUES (1, 24, 5, 2, 30);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('MONDAY', '08:00', '16:00', '00:00', '23:59', 0);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('TUESDAY', '08:00', '16:00', '00:00', '23:59', 0);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('WEDNESDAY', '08:00', '16:00', '00:00', '23:59', 0);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('THURSDAY', '08:00', '16:00', '00:00', '23:59', 0);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('FRIDAY', '08:00', '16:00', '00:00', '23:59', 0);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('SATURDAY', '08:00', '12:00', '00:00', '23:59', 1);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('SUNDAY', '08:00', '12:00', '00:00', '23:59', 1);
INSERT INTO CardEvents_Schedule (Day, Journee1, Journee2, ChangePINStarting, ChangePINEnding, isWeekend) VALUES ('HOLIDAY', '08:00', '12:00', '00:00', '23:59', 1);
INSERT INTO Holiday ([Date]) VALUES ('20261225');
INSERT INTO Holiday ([Date]) VALUES ('20270101');

-- Fee schedule: the payer pays a SENDER fee on card payments and withdrawals; money sends carry no fee.
INSERT INTO OperationOption (OperationId, OperationType) VALUES (1, 'SENDER');
INSERT INTO OperationOption (OperationId, OperationType) VALUES (2, 'MERCHANT');
INSERT INTO TransactionType (ID, [Type]) VALUES (1, 'C_WalletToMerchantPOS');
INSERT INTO TransactionType (ID, [Type]) VALUES (2, 'C_WalletToMerchantOnline');
INSERT INTO TransactionType (ID, [Type]) VALUES (3, 'C_WalletToCashATM');
INSERT INTO TransactionType (ID, [Type]) VALUES (4, 'C_WalletToCashAdvance');
INSERT INTO TransactionType (ID, [Type]) VALUES (5, 'C_MoneySend');
INSERT INTO Merchant_TransactionFee (TranType_id, MerchantID, PercentageFee, FlatFee, Status, DateCreated, OperationId) VALUES (1, 0, 0, 0.50, 'Active', '20260101000000000', 1);
INSERT INTO Merchant_TransactionFee (TranType_id, MerchantID, PercentageFee, FlatFee, Status, DateCreated, OperationId) VALUES (2, 0, 1, 0, 'Active', '20260101000000000', 1);
INSERT INTO Merchant_TransactionFee (TranType_id, MerchantID, PercentageFee, FlatFee, Status, DateCreated, OperationId) VALUES (3, 0, 1, 2.00, 'Active', '20260101000000000', 1);
INSERT INTO Merchant_TransactionFee (TranType_id, MerchantID, PercentageFee, FlatFee, Status, DateCreated, OperationId) VALUES (4, 0, 2, 2.00, 'Active', '20260101000000000', 1);

-- Push texts of Global.NotifyUser, in Latin script; {Amount} {Currency} {Merchant} {Country} {Last4} {AdditionalText} are filled in.
INSERT INTO DynamicText (Form, Functions, CurrentText, IsLatin) VALUES
  ('GetBalance', 'CardBalanceInquiry', 'A balance inquiry was made with your card ending {Last4}.', 1),
  ('GetBalance', 'PendingCard', 'Your card ending {Last4} is not activated yet.', 1),
  ('GetCardMiniStatement', 'RequestCardMiniStatement', 'A mini statement was requested with your card ending {Last4}.', 1),
  ('GetCardMiniStatement', 'PendingCard', 'Your card ending {Last4} is not activated yet.', 1),
  ('PushCardTransaction', 'ErrorInExecution', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'InsufficientFunds', 'Your card payment of {Amount} {Currency} at {Merchant} ({Country}) was declined: insufficient funds.', 1),
  ('PushCardTransaction', 'CouldntGetFees', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'ErrorInGetUserBalance', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'CountryNotAllowed', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: payments in {Country} are not allowed.', 1),
  ('PushCardTransaction', 'UserMerchantBlacklisted', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: you blocked this merchant.', 1),
  ('PushCardTransaction', 'MerchantBlacklisted', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: this merchant is not allowed.', 1),
  ('PushCardTransaction', 'MCCBlacklisted', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: this kind of merchant is not allowed.', 1),
  ('PushCardTransaction', 'ECommFrequency', 'Your online payment of {Amount} {Currency} at {Merchant} was declined: too many online payments.', 1),
  ('PushCardTransaction', 'ECommFNSFrequency', 'Your online payment of {Amount} {Currency} at {Merchant} was declined: too many online payments.', 1),
  ('PushCardTransaction', 'LimitIssue', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: {AdditionalText}.', 1),
  ('PushCardTransaction', 'CashWithdrawalNotAllowedSupplementary', 'Your cash withdrawal of {Amount} {Currency} was declined: cash withdrawals are not allowed on supplementary cards.', 1),
  ('PushCardTransaction', 'CashWithdrawalNotAllowed', 'Your cash withdrawal of {Amount} {Currency} was declined: cash withdrawals are turned off for your card.', 1),
  ('PushCardTransaction', 'OnlinePaymentsNotAllowed', 'Your online payment of {Amount} {Currency} at {Merchant} was declined: online payments are turned off for your card.', 1),
  ('PushCardTransaction', 'InternationalPOSTransactionsNotAllowed', 'Your card payment of {Amount} {Currency} at {Merchant} ({Country}) was declined: payments abroad are turned off for your card.', 1),
  ('PushCardTransaction', 'LocalPOSTransactionsNotAllowed', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: local payments are turned off for your card.', 1),
  ('PushCardTransaction', 'CardStopped', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: your card is stopped.', 1),
  ('PushCardTransaction', 'CardLimitAmountExceeded', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: it exceeds your card limit.', 1),
  ('PushCardTransaction', 'POSPaymentsNotAllowed', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: payments in shops are turned off for your card.', 1),
  ('PushCardTransaction', 'InvalidEmail', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: please confirm your e-mail address.', 1),
  ('PushCardTransaction', 'MaxContactlessPayment', 'Your contactless payment of {Amount} {Currency} at {Merchant} was declined: please insert your card and enter your PIN.', 1),
  ('PushCardTransaction', 'ErrorInDataParsing', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'CouldntGetCorrespondingMerchant', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'SomethingWentWrong', 'Your card payment of {Amount} {Currency} at {Merchant} could not be processed.', 1),
  ('PushCardTransaction', 'PendingCard', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: your card ending {Last4} is not activated yet.', 1),
  ('PushCardTransaction', 'CardNoLongerActive-NoActiveCardAvailable', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: you have no active card.', 1),
  ('PushCardTransaction', 'CardNoLongerActive', 'Your card payment of {Amount} {Currency} at {Merchant} was declined: your card ending {Last4} is no longer active.', 1),
  ('ReverseCardTransaction', 'CardATMWithdrawalReversedFull', 'Your cash withdrawal of {Amount} {Currency} at {Merchant} was cancelled and refunded.', 1),
  ('ReverseCardTransaction', 'CardATMWithdrawalReversedPartial', 'Your cash withdrawal of {Amount} {Currency} at {Merchant} was partly cancelled and the difference refunded.', 1),
  ('ReverseCardTransaction', 'CardCashAdvanceReversedFull', 'Your cash advance of {Amount} {Currency} at {Merchant} was cancelled and refunded.', 1),
  ('ReverseCardTransaction', 'CardCashAdvanceReversedPartial', 'Your cash advance of {Amount} {Currency} at {Merchant} was partly cancelled and the difference refunded.', 1),
  ('ReverseCardTransaction', 'CardMerchantOnlineReversedFull', 'Your online payment of {Amount} {Currency} at {Merchant} was cancelled and refunded.', 1),
  ('ReverseCardTransaction', 'CardMerchantOnlineReversedPartial', 'Your online payment of {Amount} {Currency} at {Merchant} was partly cancelled and the difference refunded.', 1),
  ('ReverseCardTransaction', 'CardPOSReversedFull', 'Your card payment of {Amount} {Currency} at {Merchant} was cancelled and refunded.', 1),
  ('ReverseCardTransaction', 'CardPOSReversedPartial', 'Your card payment of {Amount} {Currency} at {Merchant} was partly cancelled and the difference refunded.', 1),
  ('ReverseCardTransaction', 'CardMoneySendReversedFull', 'Your money transfer of {Amount} {Currency} at {Merchant} was cancelled and refunded.', 1),
  ('ReverseCardTransaction', 'CardMoneySendReversedPartial', 'Your money transfer of {Amount} {Currency} at {Merchant} was partly cancelled and the difference refunded.', 1);

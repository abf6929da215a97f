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

-- Card rules; ReversalTimeFrame_Minutes is read as seconds by ReverseTransaction.
INSERT INTO CardConfig (resetPINRequests_DaysFrequency, changePIN_HoursFrequency, changePIN_MinutesFrequency_OnFirstCall,
  ExpectedWaitingTimeForPINSMS, ReversalTimeFrame_Minutes) VALUES (1, 24, 5, 2, 1800);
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

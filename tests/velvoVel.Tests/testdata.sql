-- The tests' own rows (also loaded by ./start.sh so that the README's examples have card holders to work on).
-- Card numbers are stored as AESEncDecryption encrypts them with the setting CARD_NUMBER_ENCRYPTION_KEY ("CARD_AES_KEY_PLACEHOLDER").

-- 1 Alice: virtual card 4111110000000011 active, 1000.00 EUR.
-- 2 Bob: virtual card 4111110000000029 active, physical card 4111110000000037 pending (shipped).
-- 3 Carol: virtual card 4111110000000045 blocked, physical card 4111110000000052 active; reads a non-Latin script.
-- 4 Dan: virtual card 4111110000000060 active, an even number of blocked cards.
-- 5 Eve: virtual card 4111110000000078 active, no money.
-- 6 Frank: virtual card 4111110000000086 blocked, physical card 4111110000000094 pending (shipped).
-- 7 Grace: virtual card 4111110000000102 blocked, physical card 4111110000000110 active.
-- 8 Henry: virtual card 4111110000000128 active on an old app (4.4.0), POS and local payments off, a limit of 10.00 that he has not turned on.
INSERT INTO user_master (UserID, MobileNo, fname, lname, isLatinText, Token, Model, isMBUser, AppVersion, email, isEmailValid, status) VALUES
  (1, '33600000001', 'Alice', 'Martin', 1, 'token-alice', 'iPhone', 1, '4.30.30', 'alice@example.com', 1, 'Active'),
  (2, '33600000002', 'Bob', 'Durand', 1, 'token-bob', 'Pixel', 1, '4.30.30', 'bob@example.com', 1, 'Active'),
  (3, '33600000003', 'Carol', 'Petit', 0, 'token-carol', 'iPhone', 1, '4.30.30', 'carol@example.com', 1, 'Active'),
  (4, '33600000004', 'Dan', 'Moreau', 1, 'token-dan', 'Pixel', 1, '4.30.30', 'dan@example.com', 1, 'Active'),
  (5, '33600000005', 'Eve', 'Simon', 1, 'token-eve', 'iPhone', 1, '4.30.30', 'eve@example.com', 1, 'Active'),
  (6, '33600000006', 'Frank', 'Laurent', 1, 'token-frank', 'Pixel', 1, '4.30.30', 'frank@example.com', 1, 'Active'),
  (7, '33600000007', 'Grace', 'Roux', 1, 'token-grace', 'iPhone', 1, '4.30.30', 'grace@example.com', 1, 'Active'),
  (8, '33600000008', 'Henry', 'Girard', 1, 'token-henry', 'Pixel', 1, '4.4.0', 'henry@example.com', 1, 'Active');
INSERT INTO wallets (UserID, AcctNo, Number, MaxBalanceAmount, AllowSuppCashWithdrawal) VALUES
  (1, 10001, 'W10001', 5000, 1), (2, 10002, 'W10002', 5000, 1), (3, 10003, 'W10003', 5000, 1),
  (4, 10004, 'W10004', 5000, 1), (5, 10005, 'W10005', 5000, 1), (6, 10006, 'W10006', 5000, 1), (7, 10007, 'W10007', 5000, 1), (8, 10008, 'W10008', 5000, 1);
INSERT INTO User_Balance (UserID, WS_DrBalance, WS_CrBalance, HeldBalance, CreditLimit, DateChanged) VALUES
  (1, 0, 1000, 0, 0, ''), (2, 0, 200, 0, 0, ''), (3, 0, 200, 0, 0, ''), (4, 0, 200, 0, 0, ''), (5, 0, 0, 0, 0, ''), (6, 0, 200, 0, 0, ''), (7, 0, 200, 0, 0, ''), (8, 0, 200, 0, 0, '');
INSERT INTO User_Cards (CardID, AcctNo, CardNumber, Status, ProductReference, CSC_AcctNumber, PassCode, ExpiryDate, shipmentStatus,
  AllowATM, AllowPOS, AllowOnline, AllowInternational, AllowLocal, AllowLimit, Stopped, LimitAmount,
  ECommFrequency_Occurences, ECommFNSFrequency_Occurences, ECommFrequency_Hours, ECommFNSFrequency_Hours) VALUES
  (101, 10001, '+7g2zqDIvQaUXL757vpfW43Cbi3AkIdhxXsKpr1E6YU=', 'Active', 'SKVICRD1', 'CSC10001', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (201, 10002, 'XHhSdF2ZC8hCYk6qtwxDitky6NiDqIlMme7yM5mGWgg=', 'Active', 'SKVICRD1', 'CSC10002', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (202, 10002, 'gb2WVSeTO07PIke/AWG3/T2R26Sy4FbGjpOf+X3g5O8=', 'Pending', 'SKPHCRD1', 'CSC10002', '8472', '2912', '5', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (301, 10003, 'swho3mjD1NSdSYIDblNfN6GTmV/FGiHhIUR+Fr2MkKc=', 'Blocked', 'SKVICRD1', 'CSC10003', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (302, 10003, '3OT4kLN1MZYvJouYQLdST73QO9KHsZuIJ0vhu72PrCo=', 'Active', 'SKPHCRD1', 'CSC10003', '5521', '2912', '6', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (401, 10004, 'fSSbfSvF/X8wT16//WZPwuQMnWPrYekV5P6OlAvCdeY=', 'Active', 'SKVICRD1', 'CSC10004', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (501, 10005, 'zQX5w2bAtEO/lPyWmgNIdlcW4qsl6teKzugLc4tueNE=', 'Active', 'SKVICRD1', 'CSC10005', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (601, 10006, 'LODPNLtMnAW5AgaZHjtZGlLHHqgEdNXrHT7C00soGzM=', 'Blocked', 'SKVICRD1', 'CSC10006', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (602, 10006, '9ZNmjnIFTHbSOdXqIhHMkpZuIJim6LxkutrxSnDJLho=', 'Pending', 'SKPHCRD1', 'CSC10006', '', '2912', '5', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (701, 10007, 'nyFg9xkzFW1sv7cnyOPPVLJZmbRFwVbQ/RchdzjAE20=', 'Blocked', 'SKVICRD1', 'CSC10007', '', '2912', '', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (702, 10007, 'B4opasj+YeLbQYVix6DvN+cQys9XR5LH/tFmCOl5hLY=', 'Active', 'SKPHCRD1', 'CSC10007', '6610', '2912', '6', 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0),
  (801, 10008, 'mSEViMg2AFW7OR4dl2advAapSQmL88t0X9FwSz21pms=', 'Active', 'SKVICRD1', 'CSC10008', '', '2912', '', 1, 0, 1, 1, 0, 0, 0, 10, 0, 0, 0, 0);

-- Fees: an online shop with a static commission and a MERCHANT fee on online payments it receives.
INSERT INTO Merchant_Master (MerchantID, MerchantName, Description, WalletNumber) VALUES (950, 'ShopOnline', 'Online shop', 'M950');
INSERT INTO Merchant_Balance (MerchantID, WS_DrBalance, WS_CrBalance, DateChanged) VALUES (950, 0, 500, '');
INSERT INTO MerchantSO (MerchantID, Commission, CommissionLimit, isStaticCommission, CommissionAgreementEffectDate, CommissionExpiryDate) VALUES (950, 1.00, 0, 1, '20260101', '20991231');
INSERT INTO Merchant_TransactionFee (TranType_id, MerchantID, PercentageFee, FlatFee, Status, DateCreated, OperationId) VALUES (2, 950, 2, 0.10, 'Active', '20260101000000000', 2),
  (5, 960, 0, 0, 'Active', '20260101000000000', 1);
-- Stored transactions of Dan (4): 501 and 502 POS payments, 503 an online payment to ShopOnline, 504 a transfer to
-- Carol (3) with its charging options. Sender 99 has no balance row, so a fee charged to it fails: 505 an online
-- payment to ShopOnline, 506 a transfer to Carol with charging options, 507 and 508 the fees once charged on 261201100000000507.
-- 509 a POS payment of Alice (1) to merchant 98, which has no balance row; 510 a money send of Dan to merchant 960, whose
-- sender fee is zero.
INSERT INTO Transactions (TranID, TranSimID, [Type], Status, SenderID, ReceiverID, MerchantUserID, SenderName, ReceiverName, SenderAccount, ReceiverAccount,
  Amount, Tips, Currency, DrAmount, CrAmount, DrCurrency, CrCurrency, Rate, CrossRate, DrCharge, CrCharge, ChannelID,
  TimeStampCreated, TimeStampTreated, ReferenceNo, ErrCode, isReconciled) VALUES
  (501, 261201100000000501, 'C_WalletToMerchantPOS', 'APPROVED', 4, 900, 0, 'Dan Moreau', 'CSC', 'W10004', 'M900', 40, 0, 'EUR', 40, 40, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000501', 0, 0),
  (502, 261201100000000502, 'C_WalletToMerchantPOS', 'APPROVED', 4, 900, 0, 'Dan Moreau', 'CSC', 'W10004', 'M900', 30, 0, 'EUR', 30, 30, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000502', 0, 0),
  (503, 261201100000000503, 'C_WalletToMerchantOnline', 'APPROVED', 4, 950, 0, 'Dan Moreau', 'ShopOnline', 'W10004', 'M950', 50, 0, 'EUR', 50, 50, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000503', 0, 0),
  (504, 261201100000000504, 'WalletToWallet', 'APPROVED', 4, 3, 0, 'Dan Moreau', 'Carol Petit', 'W10004', 'W10003', 100, 0, 'EUR', 100, 100, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000504', 0, 0),
  (505, 261201100000000505, 'C_WalletToMerchantOnline', 'APPROVED', 99, 950, 0, 'No Balance', 'ShopOnline', 'W10099', 'M950', 50, 0, 'EUR', 50, 50, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000505', 0, 0),
  (506, 261201100000000506, 'WalletToWallet', 'APPROVED', 99, 3, 0, 'No Balance', 'Carol Petit', 'W10099', 'W10003', 100, 0, 'EUR', 100, 100, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000506', 0, 0),
  (507, 261201100000000507, 'Fee', 'APPROVED', 99, 0, 0, 'No Balance', 'Fees', 'W10099', 'FEES-0001', 0.50, 0, 'EUR', 0.50, 0.50, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000507', 0, 6),
  (508, 261201100000000507, 'FeeMerchant', 'APPROVED', 950, 0, 0, 'ShopOnline', 'Fees', 'M950', 'FEES-0001', 1.08, 0, 'EUR', 1.08, 1.08, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000508', 0, 6),
  (510, 261201100000000510, 'C_MoneySend', 'APPROVED', 4, 960, 0, 'Dan Moreau', 'Zero Fee', 'W10004', 'M960', 10, 0, 'EUR', 10, 10, 'EUR', 'EUR', 0, 0, 0, 0, 7, '261201100000000', '261201100000000', '000000000510', 0, 0);
INSERT INTO Transactions (TranID, TranSimID, [Type], Status, SenderID, ReceiverID, SenderName, ReceiverName, SenderAccount, ReceiverAccount,
  Amount, Currency, DrAmount, CrAmount, DrCurrency, CrCurrency, ChannelID, TimeStampCreated, TimeStampTreated, ReferenceNo, AuthenticationCode) VALUES
  (509, 261201100000000509, 'C_WalletToMerchantPOS', 'APPROVED', 1, 98, 'Alice Martin', 'No Balance', 'W10001', 'M98', 10, 'EUR', 10, 10, 'EUR', 'EUR', 7,
   '261201100000000', '261201100000000', 'RRN000999999', '01009999991210120000');
INSERT INTO Transaction_ChargingOption (tranSimID, OperationId, FeePercentageOnSender, FeePercentageOnReceiver, FlatFeeOnSender, FlatFeeOnReceiver)
  VALUES (261201100000000504, 1, 1, 2, 0.50, 0), (261201100000000506, 1, 1, 2, 0.50, 0);

-- Alice's card has blacklisted one merchant.
INSERT INTO User_Cards_MerchantBlacklist (CardID, MCC, MerchantName, Status, BOStatus, DateCreated) VALUES (101, 5999, 'Bad Shop', 'Active', 'Approved', '20261201000000000');

-- Sample OSCdb rows: two stores, their terminals, employees, tenders, a foreign currency, tax codes,
-- turnover groups, reasons, one transaction and one loyalty campaign.
INSERT INTO ScCurrency VALUES (1, 'EUR'), (2, 'USD');
INSERT INTO ScStore VALUES (1, '7', 'P', 1), (2, '12', 'W', 1), (3, '99', 'Q', 2);
INSERT INTO OESI_StoreAdapter VALUES (1, 'STORE-0007', '7', 'P'), (2, 'STORE-0012', '12', 'W');
INSERT INTO ScTerminal VALUES (1, 1, '2', 'POS-0007-02', 'F'), (2, 2, '1', 'POS-0012-01', 'F'), (3, 1, '3', 'OLD-TILL', 'T');
INSERT INTO OESI_TerminalAdapter VALUES (1, 'TERM-0007-02', '2'), (2, 'TERM-0012-01', '1');
INSERT INTO ScEmployee VALUES (0, 'admin', 1), (5, '105', 1), (6, '106', 2), (7, 'cashier', 1);
INSERT INTO OESI_EmployeeAdapter VALUES (5, 'EMP-105', '105'), (6, 'EMP-106', '106');
INSERT INTO OESI_ExternalTender VALUES ('TENDER-CASH', '00/01'), ('TENDER-DEBIT', '01/01'), ('TENDER-CREDIT', '02/03'), ('TENDER-FOREIGN', '06');
INSERT INTO OESI_CurrencyAdapter VALUES ('USD', '06/02'), ('EUR', '00/01');
INSERT INTO OESI_TaxAdapter VALUES (1, 'TAX-HIGH', '2'), (2, 'TAX-LOW', '1'), (3, 'TAX-ZERO', NULL);
INSERT INTO ScTogTree VALUES (1, '04', 3), (10, '0410', 4), (11, '0420', 4);
INSERT INTO OESI_TogTreeAdapter VALUES (10, 'TOG-SHOES'), (11, 'TOG-BAGS');
INSERT INTO OESI_ExternalReasonAdapter VALUES (1, 'REASON-DAMAGED', '3', 40), (2, 'REASON-GIFT', '4', 40), (3, 'REASON-OTHER', '9', 41);
INSERT INTO ScExternalReasonDesc VALUES (1, 1033, 'Damaged'), (1, 1043, 'Beschadigd'), (2, 1033, 'Gift'), (3, 1033, '');
INSERT INTO ScTransaction VALUES (1, 1, '2026-12-13 00:00:00', 42, 1, 1, 5, 25.50), (1, 1, '2026-12-13 00:00:00', 43, 1, 4, 5, 0);
INSERT INTO ScLoyaltyCampaign VALUES (1, 1, 'Winter points', '2026-12-01 00:00:00', '2027-01-31 00:00:00'), (2, 1, 'Summer points', '2026-06-01 00:00:00', '2026-08-31 00:00:00');

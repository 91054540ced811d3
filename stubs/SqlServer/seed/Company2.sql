-- Stands in for SQL Server: company database Company2 (tax memory id D4E5F6).
--include company.inc
INSERT INTO __CompanyInfo__ VALUES (1, 'شرکت نمونه دو', 'D4E5F6');
INSERT INTO __FiscalPeriod__ VALUES
 (1, TADBIR('سال مالی 1405'), 0, DAYSAGO(200, '00:00'), DAYSAGO(-165, '00:00'));
INSERT INTO __Merchandise__ VALUES
 (1, 1, TADBIR('A-10'), TADBIR('چاي ايراني'), '2330000000059'),
 (2, 1, TADBIR('A-20'), TADBIR('قهوه'), '2330000000066'),
 (3, 1, TADBIR('S-01'), TADBIR('خدمات پذيرايي'), '2330000000042');
-- 201 sent, 202-204 not sent.
INSERT INTO __SPFactor__ VALUES
 (1, 1, 201, 1, DAYSAGO(8, '00:00'), '1900-01-01 10:00:00.000', 0, NULL, 1, ''),
 (2, 1, 202, 1, DAYSAGO(5, '00:00'), '1900-01-01 13:00:00.000', 0, NULL, 1, ''),
 (3, 1, 203, 1, DAYSAGO(2, '00:00'), '1900-01-01 09:45:00.000', 0, NULL, 1, ''),
 (4, 1, 204, 1, DAYSAGO(2, '00:00'), '1900-01-01 17:20:00.000', 0, NULL, 1, '');
INSERT INTO __SPArticle__ VALUES
 (1, 1, 1, 1, 10, 1200000, 0, 1, 1, 10),
 (2, 2, 1, 2, 5, 2500000, 0, 1, 1, 5),
 (3, 3, 1, 1, 4, 1200000, 0, 1, 1, 4),
 (4, 3, 1, 3, 1, 7000000, 0, 1, 1, 1),
 (5, 4, 1, 2, 2, 2500000, 100000, 1, 1, 2);
INSERT INTO __TaxPayersRepOps__ VALUES
 (1, 1, TAXID('D4E5F6', DAYSAGO(8, '10:00'), 1), 'SUCCESS', 'ارسال صورتحساب', DAYSAGO(8, '10:15'), '9a8b7c6d-1e2f-4a3b-9c4d-000000000201', '2000201', 1, '', 1, 1);

-- Rows a new shop starts with. Re-runnable: each row is added only when missing.

-- Day closing splits sales into Cash, Card and UPI by payment mode name (DayClosingRepository).
INSERT INTO PaymentModes (Name, FeePercent, SortOrder, IsActive)
SELECT 'Cash', 0, 1, 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM PaymentModes WHERE Name = 'Cash');
INSERT INTO PaymentModes (Name, FeePercent, SortOrder, IsActive)
SELECT 'Card', 0, 2, 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM PaymentModes WHERE Name = 'Card');
INSERT INTO PaymentModes (Name, FeePercent, SortOrder, IsActive)
SELECT 'UPI', 0, 3, 1 FROM DUAL WHERE NOT EXISTS (SELECT 1 FROM PaymentModes WHERE Name = 'UPI');

-- The MasterFuel forecourt database (MasterFuelRepository): pre-authorizations the pump
-- controller reads (remote_auth) and the dispense rows it writes (pump_display_data).

CREATE TABLE IF NOT EXISTS remote_auth (
  pumpnumber TINYINT UNSIGNED NOT NULL PRIMARY KEY, hosenumber TINYINT UNSIGNED, transdatetime DATETIME,
  unitname VARCHAR(30), shiftnumber VARCHAR(10), InvoiceNumber VARCHAR(30), UniqueNumber VARCHAR(30),
  Pump TINYINT UNSIGNED, Hose TINYINT UNSIGNED, FuelType VARCHAR(30), PPL DECIMAL(12,4), accountppl DECIMAL(12,4),
  Quantity DECIMAL(12,2), SaleTotal DECIMAL(18,2), SalePreAuth DECIMAL(18,2), preauthlitre VARCHAR(20),
  preauthmoney VARCHAR(20), FuelSale CHAR(1), SaleType VARCHAR(10), Debtor CHAR(1), accnum VARCHAR(25),
  AccName VARCHAR(100), VechReg VARCHAR(25), OrderNum VARCHAR(30), OdoMeter VARCHAR(20), Description VARCHAR(100),
  DriverName VARCHAR(100), RequestNum VARCHAR(30), Fleetnum VARCHAR(25), authtype VARCHAR(20), FollowNumber TINYINT UNSIGNED
);

CREATE TABLE IF NOT EXISTS pump_display_data (
  id INT AUTO_INCREMENT PRIMARY KEY, PreAuthNumber VARCHAR(30), OrderNum VARCHAR(30),
  Quantity DECIMAL(12,2), Saletotal DECIMAL(18,2), transdatetime DATETIME
);

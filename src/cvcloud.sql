-- The billing database; runs at every start.
CREATE TABLE IF NOT EXISTS Currency(code TEXT PRIMARY KEY, name TEXT, symbol TEXT);
INSERT OR IGNORE INTO Currency VALUES ('USD', 'US Dollar', '$'), ('EUR', 'Euro', '€'), ('GBP', 'Pound Sterling', '£'),
    ('JPY', 'Japanese Yen', '¥'), ('INR', 'Indian Rupee', '₹');

-- What the managed servers report.
CREATE TABLE IF NOT EXISTS License(id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS Agent(id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS CommcellGroup(id INTEGER PRIMARY KEY, name TEXT);
CREATE TABLE IF NOT EXISTS Tenant(id INTEGER PRIMARY KEY, name TEXT, groupId INTEGER);
CREATE TABLE IF NOT EXISTS Plan(id INTEGER PRIMARY KEY, name TEXT, groupId INTEGER, isBasePlan INTEGER);

CREATE TABLE IF NOT EXISTS SKU(id INTEGER PRIMARY KEY, name TEXT NOT NULL, description TEXT);
-- Billing groups.
CREATE TABLE IF NOT EXISTS Contract(id INTEGER PRIMARY KEY, name TEXT NOT NULL, description TEXT, currencyCode TEXT);
CREATE TABLE IF NOT EXISTS CommcellGroupContract(groupId INTEGER,
    contractId INTEGER REFERENCES Contract(id) ON DELETE CASCADE, minimumFee REAL, billingType INTEGER,
    useAsPO INTEGER, PRIMARY KEY(groupId, contractId));
-- Service providers (type 1) and partners (type 2).
CREATE TABLE IF NOT EXISTS Aggregator(id INTEGER PRIMARY KEY, type INTEGER, name TEXT NOT NULL, description TEXT);
CREATE TABLE IF NOT EXISTS AggregatorGroup(aggregatorId INTEGER REFERENCES Aggregator(id) ON DELETE CASCADE,
    groupId INTEGER, PRIMARY KEY(aggregatorId, groupId));
CREATE TABLE IF NOT EXISTS AggregatorContract(
    aggregatorId INTEGER PRIMARY KEY REFERENCES Aggregator(id) ON DELETE CASCADE,
    contractId INTEGER REFERENCES Contract(id) ON DELETE CASCADE, minimumFee REAL, billingType INTEGER,
    useAsPO INTEGER);

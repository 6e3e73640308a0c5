-- Stand-in for the management server and the servers it manages: its users, their billing feature
-- components and security associations, and what the managed servers report. Runs after
-- cvcloud.sql at every start.
CREATE TABLE IF NOT EXISTS User(id INTEGER PRIMARY KEY, name TEXT, token TEXT);
CREATE TABLE IF NOT EXISTS UserComponent(userId INTEGER, name TEXT, value TEXT, PRIMARY KEY(userId, name));
CREATE TABLE IF NOT EXISTS SecurityAssociation(userId INTEGER, capabilityId INTEGER, groupId INTEGER,
    PRIMARY KEY(userId, capabilityId, groupId));

INSERT OR IGNORE INTO User VALUES (1, 'admin', 'admin'), (2, 'manager', 'manager'), (3, 'viewer', 'viewer'),
    (4, 'guest', 'guest');
INSERT OR IGNORE INTO UserComponent VALUES
    (1, 'Billing.Admin', '1'), (1, 'Billing.Manage', '0'), (1, 'Billing.View', '0'),
    (2, 'Billing.Admin', '0'), (2, 'Billing.Manage', '1'), (2, 'Billing.View', '0'),
    (3, 'Billing.Admin', '0'), (3, 'Billing.Manage', '0'), (3, 'Billing.View', '1'),
    (4, 'Billing.Admin', '0'), (4, 'Billing.Manage', '0'), (4, 'Billing.View', '0');
INSERT OR IGNORE INTO SecurityAssociation VALUES (1, 172, 1), (1, 172, 2), (1, 172, 3), (2, 173, 1), (2, 173, 2),
    (3, 182, 1);

INSERT OR IGNORE INTO License VALUES (1, 'Server'), (2, 'Virtual Machine'), (3, 'Capacity');
INSERT OR IGNORE INTO Agent VALUES (1, 'File System'), (2, 'Database'), (3, 'Mailbox');
INSERT OR IGNORE INTO CommcellGroup VALUES (1, 'North'), (2, 'South'), (3, 'West');
INSERT OR IGNORE INTO Tenant VALUES (1, 'North Tenant', 1), (2, 'South Tenant', 2), (3, 'West Tenant', 3);
INSERT OR IGNORE INTO Plan VALUES (1, 'North Plan', 1, 0), (2, 'North Base Plan', 1, 1), (3, 'South Plan', 2, 0),
    (4, 'South Base Plan', 2, 1), (5, 'West Plan', 3, 0), (6, 'West Base Plan', 3, 1);

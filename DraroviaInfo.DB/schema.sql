CREATE TABLE table1 (domain TEXT, date INTEGER, process TEXT, type INTEGER);
CREATE TABLE table2 (id INTEGER PRIMARY KEY, login TEXT, password TEXT, datelogin INTEGER, status INTEGER, instance TEXT, deviceid TEXT, guidinstance TEXT);
CREATE TABLE table3 (id INTEGER PRIMARY KEY, loginOS TEXT, loginSID TEXT, token TEXT);

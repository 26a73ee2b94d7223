-- settings.db at hashversion 5: the tables and columns the five parts read and write.
-- Make it with: sqlite3 /usr/share/melverex20/settings.db < settings.sql
CREATE TABLE mysettings ("ID" INTEGER PRIMARY KEY AUTOINCREMENT, "hashversion" TEXT, "isrunningdatetime" TEXT, "indexcompleted" TEXT, "indexrunningdt" TEXT,
    "threads" INTEGER DEFAULT (3), "backuplocalfirst" INTEGER DEFAULT (0), "locallocation" TEXT, "locallocationnetuser" TEXT, "locallocationnetpassword" TEXT,
    "task_dateandtime" TEXT, "task_interval" TEXT, "task_twicedaily" TEXT, "task_daysofweek" TEXT, "task_lastrun" TEXT, "scheduletype" TEXT, "backupdirsupdated" TEXT);
INSERT INTO mysettings (ID, hashversion, isrunningdatetime, indexcompleted, indexrunningdt, task_dateandtime, task_interval, task_twicedaily, task_daysofweek, task_lastrun, scheduletype, backupdirsupdated)
    VALUES (1, '5', '2020-01-27 05:09:14', '2020-01-27 05:09:14', '2020-01-27 05:09:14', '2020-01-27 02:00:00', 'daily', 'false', '', '', 'manual', '');
CREATE TABLE includedir ("includedir" TEXT);
CREATE TABLE includefile ("includefile" TEXT);
CREATE TABLE excludedir ("excludedir" TEXT);
CREATE TABLE snapshots ("ID" INTEGER PRIMARY KEY AUTOINCREMENT, "guid" TEXT, "volume" TEXT, "path" TEXT, "timestamp" INTEGER);
CREATE TABLE backupconfig ("trialnumber" TEXT, "clientid" TEXT DEFAULT (''), "axemail" TEXT DEFAULT (''), "axtoken" TEXT DEFAULT (''),
    "bktLocation" TEXT DEFAULT (''), "bktName" TEXT DEFAULT (''), "bktKey" TEXT DEFAULT (''), "bktSecret" TEXT DEFAULT (''), "bktBucketName" TEXT DEFAULT (''),
    "bktRegion" TEXT DEFAULT (''), "regionstring" TEXT DEFAULT (''), "usethreadcount" INTEGER DEFAULT (0), "logverbose" INTEGER DEFAULT (0),
    "folderstorebackup" TEXT DEFAULT (''), "lastknowmelverex" TEXT, "igoterror" INTEGER DEFAULT (0), "spaceused" TEXT, "spacetotal" TEXT, "subplan" TEXT,
    "planref" TEXT, "clientemail" TEXT, "awsclientkey" TEXT, "awsclientsecret" TEXT, "awsbucket" TEXT, "awsnclientlocation2" TEXT);
CREATE TABLE keyvaluelookups ("refkey" TEXT);
CREATE TABLE watchedfiles ("fname" TEXT);

-- The database that the scanning service and the web console share, and the rows the console
-- needs to show something. The start commands create it from this file when it is missing.
CREATE TABLE tblAssets (AssetID INTEGER PRIMARY KEY AUTOINCREMENT, AssetUnique TEXT NOT NULL UNIQUE, AssetName TEXT,
  IPAddress TEXT, Description TEXT, Lastseen TEXT);
INSERT INTO tblAssets (AssetUnique, AssetName, IPAddress, Description, Lastseen) VALUES
  ('SW-CORE', 'SW-CORE', '192.0.2.1', 'Core switch', '2026-12-01 08:00:00'),
  ('SRV-FILE', 'SRV-FILE', '192.0.2.10', 'File server', '2026-12-01 08:05:00'),
  ('SRV-VM', 'SRV-VM', '192.0.2.11', 'Virtual machine on SRV-FILE', '2026-12-01 08:06:00');

-- Who may do what in the console: admin may do all, guest nothing.
CREATE TABLE tblUserPermissions (Username TEXT NOT NULL, Permission TEXT NOT NULL);
INSERT INTO tblUserPermissions VALUES ('admin', 'ReportExecute'), ('admin', 'ManageSettings'), ('admin', 'EditAsset');

-- Reports run their stored query; Dashboard 1 marks those that can be placed on dashboard pages.
CREATE TABLE tblReports (ReportName TEXT PRIMARY KEY, Title TEXT NOT NULL, Query TEXT NOT NULL, Dashboard INTEGER NOT NULL);
INSERT INTO tblReports VALUES
  ('assets', 'All assets', 'SELECT AssetName, IPAddress, Description, Lastseen FROM tblAssets ORDER BY AssetName', 1),
  ('unseen', 'Assets not seen for 30 days', 'SELECT AssetName, Lastseen FROM tblAssets WHERE Lastseen < datetime(''now'', ''-30 days'')', 0);

CREATE TABLE tblDashboardSettings (Name TEXT PRIMARY KEY, Value TEXT);
INSERT INTO tblDashboardSettings VALUES ('RefreshSeconds', '300'), ('DefaultPage', 'Overview');
CREATE TABLE tblDashboardPages (PageID INTEGER PRIMARY KEY AUTOINCREMENT, PageName TEXT NOT NULL, PageImage TEXT);
INSERT INTO tblDashboardPages (PageName, PageImage) VALUES ('Overview', 'overview.png');

-- Kind 1 relates assets to assets, kind 2 assets to users (LS.Enums.RelationType).
CREATE TABLE tblAssetRelationTypes (RelationTypeID INTEGER PRIMARY KEY, Name TEXT NOT NULL, Kind INTEGER NOT NULL);
INSERT INTO tblAssetRelationTypes VALUES (1, 'Connected to', 1), (2, 'Hosts', 1), (3, 'Used by', 2), (4, 'Managed by', 2);
CREATE TABLE tblAssetRelations (ParentAssetID INTEGER NOT NULL, ChildAssetID INTEGER NOT NULL, RelationTypeID INTEGER NOT NULL);
INSERT INTO tblAssetRelations VALUES (1, 2, 1), (2, 3, 2);
CREATE TABLE tblAssetUserRelations (AssetID INTEGER NOT NULL, Username TEXT NOT NULL, RelationTypeID INTEGER NOT NULL,
  Active INTEGER NOT NULL);
INSERT INTO tblAssetUserRelations VALUES (2, 'admin', 4, 1), (2, 'jdoe', 3, 0), (3, 'jdoe', 3, 1);

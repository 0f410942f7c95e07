-- Schema and the rows that both programs name (MariaDB). Loaded by setup.sh; running it again changes nothing.

CREATE TABLE IF NOT EXISTS `ActionGroup` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Name` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `AdminGroup` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Name` longtext NULL,
    `Description` longtext NULL,
    `ActiveDirectoryCode` longtext NULL,
    `ActiveDirectoryUserCode` longtext NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `AdminUser` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Email` longtext NULL,
    `UserName` longtext NULL,
    `Password` longtext NULL,
    `FirstName` longtext NULL,
    `LastName` longtext NULL,
    `Status` smallint NOT NULL,
    `UserType` smallint NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Codec` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Type` longtext NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `CodecSupport` (
    `CodecType` longtext NULL,
    `UdpUpToVersion` longtext NULL
);

CREATE TABLE IF NOT EXISTS `Firmware` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `FileName` longtext NULL,
    `ReleaseDate` datetime(6) NULL,
    `ReleaseNotes` longtext NULL,
    `Display` longtext NULL,
    `Major` smallint NULL,
    `Minor` smallint NULL,
    `Patch` smallint NULL,
    `Hash` longtext NULL,
    `DateCreated` datetime(6) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `Build` longtext NULL,
    `Version` smallint NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `LogFile` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `Content` longtext NULL,
    `Success` tinyint(1) NOT NULL,
    `SccMode` longtext NULL,
    `DateCreated` datetime(6) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `MercuryCertificateAuthority` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Certificate` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `MercuryConfig` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Version` longtext NULL,
    `Network` longtext NULL,
    `PortSecurity` longtext NULL,
    `Security` longtext NULL,
    `DateTime` longtext NULL,
    `Features` longtext NULL,
    `Integrations` longtext NULL,
    `Name` longtext NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `MercuryImage` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Filename` longtext NULL,
    `Hash` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `NetBurnerTask` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `FirmwareId` int NOT NULL,
    `FirmwareDisplay` longtext NULL,
    `StartTime` datetime(6) NOT NULL,
    `EndTime` datetime(6) NULL,
    `Success` tinyint(1) NOT NULL,
    `ReturnCode` int NOT NULL,
    `Details` longtext NULL,
    `Status` smallint NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Region` (
    `Id` char(36) NOT NULL,
    `Name` longtext NULL,
    `Description` longtext NULL,
    `SccPassword` longtext NULL,
    `SccPasswordUpdateTime` datetime(6) NULL,
    `SccPasswordUpdatedBy` int NULL,
    `Scc5NetPassword` longtext NULL,
    `Scc5NetPasswordUpdateTime` datetime(6) NULL,
    `Scc5NetPasswordUpdatedBy` int NULL,
    `Scc5NetInRoomPin` longtext NULL,
    `Scc5NetInRoomPinUpdateTime` datetime(6) NULL,
    `Scc5NetInRoomPinUpdatedBy` int NULL,
    `SccUsername` longtext NULL,
    `Scc5NetUsername` longtext NULL,
    `MercuryAdminPassword` longtext NULL,
    `MercuryAdminPasswordUpdateTime` datetime(6) NULL,
    `MercuryAdminPasswordUpdatedBy` int NULL,
    `MercuryApiPassword` longtext NULL,
    `MercuryApiPasswordUpdateTime` datetime(6) NULL,
    `MercuryApiPasswordUpdatedBy` int NULL,
    `MercuryAdminUsername` longtext NULL,
    `MercuryApiUsername` longtext NULL,
    `CsiUsername` longtext NULL,
    `CsiPassword` longtext NULL,
    `CsiPasswordUpdateTime` datetime(6) NULL,
    `CsiPasswordUpdatedBy` int NULL,
    `CsiInRoomPin` longtext NULL,
    `CsiInRoomPinUpdateTime` datetime(6) NULL,
    `CsiInRoomPinUpdatedBy` int NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `SccSetting` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Name` longtext NULL,
    `Description` longtext NULL,
    `Deleted` tinyint(1) NOT NULL,
    `ValueType` longtext NULL,
    `ValueSubType` longtext NULL,
    `ValueList` longtext NULL,
    `DefaultValue` longtext NULL,
    `IsEditable` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `ServerCertificate` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Certificate` longtext NULL,
    `PrivateKey` longtext NULL,
    `Password` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Setting` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Key` longtext NULL,
    `Value` longtext NULL,
    `Version` smallint NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `StateChange` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `FromState` smallint NOT NULL,
    `ToState` smallint NOT NULL,
    `FirmwareVersion` longtext NULL,
    `IpAddress` longtext NULL,
    `MacAddress` longtext NULL,
    `StateChangeTime` datetime(6) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Action` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `ActionGroupId` int NOT NULL,
    `Description` longtext NULL,
    `Name` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `AdminGroupUser` (
    `AdminGroupId` int NOT NULL,
    `AdminUserId` int NOT NULL,
    PRIMARY KEY (`AdminGroupId`, `AdminUserId`)
);

CREATE TABLE IF NOT EXISTS `CodecSetting` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `CodecId` int NOT NULL,
    `Name` longtext NULL,
    `Description` longtext NULL,
    `IsPassword` tinyint(1) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `ClearName` longtext NULL,
    `ValueType` longtext NULL,
    `ValueList` longtext NULL,
    `ValueSubType` longtext NULL,
    `DefaultValue` longtext NULL,
    `IsCodecUser` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `FirmwareBatch` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `DateCreated` datetime(6) NOT NULL,
    `DateCompleted` datetime(6) NULL,
    `Deleted` tinyint(1) NOT NULL,
    `FirmwareId` int NOT NULL,
    `Status` smallint NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `FirmwareContent` (
    `Id` int NOT NULL,
    `Content` longblob NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `MercuryImageContent` (
    `Id` int NOT NULL,
    `Image` longblob NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Csi` (
    `Id` char(36) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `IpAddress` longtext NULL,
    `MacAddress` longtext NULL,
    `SerialNumber` longtext NULL,
    `Username` longtext NULL,
    `Password` longtext NULL,
    `Trusted` tinyint(1) NOT NULL,
    `IsRegistered` tinyint(1) NOT NULL,
    `FirmwareVersion` longtext NULL,
    `RegionId` char(36) NOT NULL,
    `Name` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `MercurySign` (
    `Id` char(36) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `IpAddress` longtext NULL,
    `MacAddress` longtext NULL,
    `SerialNumber` longtext NULL,
    `Username` longtext NULL,
    `Password` longtext NULL,
    `Trusted` tinyint(1) NOT NULL,
    `IsRegistered` tinyint(1) NOT NULL,
    `FirmwareVersion` longtext NULL,
    `RegionId` char(36) NOT NULL,
    `Name` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Scc5Net` (
    `Id` char(36) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `IpAddress` longtext NULL,
    `MacAddress` longtext NULL,
    `SerialNumber` longtext NULL,
    `Username` longtext NULL,
    `Password` longtext NULL,
    `Trusted` tinyint(1) NOT NULL,
    `IsRegistered` tinyint(1) NOT NULL,
    `FirmwareVersion` longtext NULL,
    `RegionId` char(36) NOT NULL,
    `Name` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `Scc` (
    `Id` char(36) NOT NULL,
    `RegionId` char(36) NOT NULL,
    `CodecId` int NOT NULL,
    `MacAddress` longtext NULL,
    `SerialNumber` longtext NULL,
    `IpAddress` longtext NULL,
    `Name` longtext NULL,
    `Username` longtext NULL,
    `Password` longtext NULL,
    `State` smallint NOT NULL,
    `LastStateChangeTime` datetime(6) NOT NULL,
    `Updated` tinyint(1) NOT NULL,
    `FirmwareVersion` longtext NULL,
    `Deleted` tinyint(1) NOT NULL,
    `IsRegistered` tinyint(1) NOT NULL,
    `Version` smallint NOT NULL,
    `AssignedFirmwareVersion` longtext NULL,
    `CodecSystemName` longtext NULL,
    `CertificateId` int NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `AuditLog` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `ActionId` int NOT NULL,
    `ActionTime` datetime(6) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `Details` longtext NULL,
    `IpAddress` longtext NULL,
    `Message` longtext NULL,
    `SccId` char(36) NULL,
    `Scc5NetId` char(36) NULL,
    `MercurySignId` char(36) NULL,
    `CsiId` char(36) NULL,
    `Status` int NOT NULL,
    `UserFullName` longtext NULL,
    `UserId` int NOT NULL,
    `UserName` longtext NULL,
    `UserTypeId` int NOT NULL,
    `NewValue` longtext NULL,
    `OldValue` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `CodecData` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Value` longtext NULL,
    `CodecSettingId` int NOT NULL,
    `RegionId` char(36) NOT NULL,
    `UpdateTime` datetime(6) NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `ActionType` smallint NOT NULL,
    `UpdatedBy` int NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `DeviceUpdate` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `Scc5NetId` char(36) NULL,
    `MercurySignId` char(36) NULL,
    `CsiId` char(36) NULL,
    `UpdateType` smallint NOT NULL,
    `UpdateParamId` int NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `FirmwareTask` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `StartTime` datetime(6) NULL,
    `EndTime` datetime(6) NULL,
    `FirmwareBatchId` int NOT NULL,
    `Scc5NetId` char(36) NULL,
    `MercurySignId` char(36) NULL,
    `CsiId` char(36) NULL,
    `Status` smallint NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `ErrorMessage` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `SccAlert` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `Alert` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `SccData` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SettingId` int NOT NULL,
    `SccId` char(36) NOT NULL,
    `Value` longtext NULL,
    `VersionNumber` int NOT NULL,
    `Hash` longtext NULL,
    `DateCreated` datetime(6) NOT NULL,
    `Status` smallint NOT NULL,
    `MasterType` smallint NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    `CodecId` int NOT NULL,
    `FirmwareVersion` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `SccKey` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `LicenseKey` longtext NULL,
    PRIMARY KEY (`Id`)
);

CREATE TABLE IF NOT EXISTS `SccUpdate` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `SccId` char(36) NOT NULL,
    `UpdateType` smallint NOT NULL,
    `UpdatedParamId` int NOT NULL,
    `Deleted` tinyint(1) NOT NULL,
    PRIMARY KEY (`Id`)
);

INSERT IGNORE INTO `Region` (`Id`, `Name`, `Description`) VALUES ('00000000-0000-0000-0000-000000000000', 'Default', 'Default region');

INSERT IGNORE INTO `AdminGroup` (`Id`, `Name`, `Description`, `ActiveDirectoryCode`, `ActiveDirectoryUserCode`, `Deleted`) VALUES
(1, 'superadmin', 'Super administrators', '', '', 0),
(2, 'admin', 'Administrators', '', '', 0),
(3, 'user', 'Users', '', '', 0);

-- sysop's password is Crypto.Encrypt of ManagerOperation.DefaultPassword.
INSERT IGNORE INTO `AdminUser` (`Id`, `Email`, `UserName`, `Password`, `FirstName`, `LastName`, `Status`, `UserType`, `Deleted`) VALUES
(1, '', 'sysop', 'Hev++QgXKxRJGkeLoz+Sxt/eltNZ9vTSRUb2hXOObms=', 'sysop', '', 1, 0, 0);
INSERT IGNORE INTO `AdminGroupUser` (`AdminGroupId`, `AdminUserId`) VALUES (1, 1);

INSERT IGNORE INTO `Setting` (`Id`, `Key`, `Value`, `Version`) VALUES (1, 'Banner', '', 0);

INSERT IGNORE INTO `ActionGroup` (`Id`, `Name`) VALUES
(1, 'Authentication'),
(2, 'Regions'),
(3, 'SCC'),
(4, 'SCC API'),
(5, 'Firmware'),
(6, 'SCC5Net'),
(7, 'Mercury Sign'),
(8, 'CSI'),
(9, 'Settings');

INSERT IGNORE INTO `Action` (`Id`, `ActionGroupId`, `Name`, `Description`) VALUES
(1, 1, 'Login', 'Login'),
(2, 2, 'AddRegion', 'Add Region'),
(3, 2, 'UpdateRegion', 'Update Region'),
(4, 2, 'DeleteRegion', 'Delete Region'),
(5, 2, 'ChangeRegionPassword', 'Change Region Password'),
(6, 2, 'ClearRegionPassword', 'Clear Region Password'),
(7, 2, 'ChangeRegionSetting', 'Change Region Setting'),
(8, 3, 'ApproveScc', 'Approve SCC'),
(9, 3, 'AssignSccFirmware', 'Assign SCC Firmware'),
(10, 3, 'DeleteScc', 'Delete SCC'),
(11, 3, 'UpdateScc', 'Update SCC'),
(12, 3, 'UpdateSccData', 'Update SCC Data'),
(13, 3, 'UpdateSccRegion', 'Update SCC Region'),
(14, 4, 'SccAlerts', 'SCC Alerts'),
(15, 4, 'SccAudit', 'SCC Audit'),
(16, 4, 'SccDelData', 'SCC Del Data'),
(17, 4, 'SccDownloadFirmware', 'SCC Download Firmware'),
(18, 4, 'SccGetData', 'SCC Get Data'),
(19, 4, 'SccGetLatestFirmwareVersion', 'SCC Get Latest Firmware Version'),
(20, 4, 'SccInitData', 'SCC Init Data'),
(21, 4, 'SccRequestData', 'SCC Request Data'),
(22, 4, 'SccSetData', 'SCC Set Data'),
(23, 4, 'SccSetLogFile', 'SCC Set Log File'),
(24, 4, 'SccUpdateState', 'SCC Update State'),
(25, 5, 'AddFirmware', 'Add Firmware'),
(26, 5, 'DeleteFirmware', 'Delete Firmware'),
(27, 5, 'StartBatch', 'Start Batch'),
(28, 5, 'EndBatch', 'End Batch'),
(29, 5, 'RetryBatch', 'Retry Batch'),
(30, 5, 'DeleteBatch', 'Delete Batch'),
(31, 5, 'StartPush', 'Start Push'),
(32, 5, 'StartPush2', 'Start Push2'),
(33, 5, 'StartPush3', 'Start Push3'),
(34, 5, 'EndPush', 'End Push'),
(35, 5, 'EndPush2', 'End Push2'),
(36, 5, 'EndPush3', 'End Push3'),
(37, 5, 'RetryPush', 'Retry Push'),
(38, 5, 'RetryPush2', 'Retry Push2'),
(39, 5, 'RetryPush3', 'Retry Push3'),
(40, 5, 'DeletePush', 'Delete Push'),
(41, 5, 'DeletePush2', 'Delete Push2'),
(42, 5, 'DeletePush3', 'Delete Push3'),
(43, 6, 'AddScc5Net', 'Add SCC5Net'),
(44, 6, 'DeleteScc5Net', 'Delete SCC5Net'),
(45, 6, 'RegisterScc5Net', 'Register SCC5Net'),
(46, 6, 'RetryScc5Net', 'Retry SCC5Net'),
(47, 6, 'Scc5NetCredentials', 'SCC5Net Credentials'),
(48, 6, 'Scc5NetInRoomApply', 'SCC5Net In Room Apply'),
(49, 6, 'Scc5NetInRoomPin', 'SCC5Net In Room Pin'),
(50, 6, 'UpdateScc5Net', 'Update SCC5Net'),
(51, 6, 'UpdateScc5NetRegion', 'Update SCC5Net Region'),
(52, 7, 'AddMercurySign', 'Add Mercury Sign'),
(53, 7, 'DeleteMercurySign', 'Delete Mercury Sign'),
(54, 7, 'RegisterMercury', 'Register Mercury'),
(55, 7, 'RetryMercury', 'Retry Mercury'),
(56, 7, 'SetMercurySignCredentials', 'Set Mercury Sign Credentials'),
(57, 7, 'UpdateMercuryRegion', 'Update Mercury Region'),
(58, 7, 'UpdateMercurySign', 'Update Mercury Sign'),
(59, 7, 'MercuryAddCa', 'Mercury Add CA'),
(60, 7, 'MercuryDeleteCa', 'Mercury Delete CA'),
(61, 7, 'MercurySyncCa', 'Mercury Sync CA'),
(62, 7, 'MercuryAddImage', 'Mercury Add Image'),
(63, 7, 'MercuryDeleteImage', 'Mercury Delete Image'),
(64, 7, 'MercurySyncImage', 'Mercury Sync Image'),
(65, 7, 'MercuryPullConfig', 'Mercury Pull Config'),
(66, 7, 'MercuryPushConfig', 'Mercury Push Config'),
(67, 7, 'MercuryDeleteConfig', 'Mercury Delete Config'),
(68, 8, 'AddCsi', 'Add CSI'),
(69, 8, 'DeleteCsi', 'Delete CSI'),
(70, 8, 'RegisterCsi', 'Register CSI'),
(71, 8, 'RetryCsi', 'Retry CSI'),
(72, 8, 'CsiCredentials', 'CSI Credentials'),
(73, 8, 'CsiInRoomApply', 'CSI In Room Apply'),
(74, 8, 'CsiInRoomPin', 'CSI In Room Pin'),
(75, 8, 'UpdateCsi', 'Update CSI'),
(76, 8, 'UpdateCsiRegion', 'Update CSI Region'),
(77, 9, 'AdminGroupUpdate', 'Admin Group Update'),
(78, 9, 'AdminPasswordChange', 'Admin Password Change'),
(79, 9, 'LicenseUpdate', 'License Update'),
(80, 9, 'SCCManagerSettingsUpdate', 'SCC Manager Settings Update'),
(81, 7, 'MercuryAdminCredentials', 'Mercury Admin Credentials'),
(82, 7, 'MercuryApiCredentials', 'Mercury API Credentials');

-- The rules' change history, which 2.8.0 introduced (the 3.2.0 step's review log dates it there);
-- the 2.8.0 step runs no code after this script.
CREATE TABLE IF NOT EXISTS `RuleChanges` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `SignatureId` bigint NOT NULL,
    `ChangesCorrelationId` char(36) COLLATE ascii_general_ci NOT NULL,
    `SignatureRev` bigint NOT NULL,
    `ChangeType` int NOT NULL,
    `ChangedItem` int NOT NULL,
    `OldValue` longtext CHARACTER SET utf8mb4 NULL,
    `NewValue` longtext CHARACTER SET utf8mb4 NULL,
    `CreatedBy` varchar(255) CHARACTER SET utf8mb4 NOT NULL,
    `CreatedAt` datetime(6) NOT NULL,
    CONSTRAINT `PK_RuleChanges` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_ChangedItem` ON `RuleChanges` (`ChangedItem`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_ChangesCorrelationId` ON `RuleChanges` (`ChangesCorrelationId`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_ChangeType` ON `RuleChanges` (`ChangeType`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_CreatedAt` ON `RuleChanges` (`CreatedAt`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_CreatedBy` ON `RuleChanges` (`CreatedBy`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_Id` ON `RuleChanges` (`Id`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_SignatureId` ON `RuleChanges` (`SignatureId`);
CREATE INDEX IF NOT EXISTS `IX_RuleChanges_SignatureRev` ON `RuleChanges` (`SignatureRev`);

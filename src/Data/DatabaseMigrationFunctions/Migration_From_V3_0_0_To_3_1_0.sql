-- The indexes on the rules' override columns, which the 3.1.0 step works on, and the creation and
-- last-change times that its code gives the rows created before the upgrade: CreatedAt and
-- UpdatedAt of conf groups, hosts and clusters, CreatedAt of configuration profiles, users and
-- settings. The default only fills the existing rows until the step dates them.
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureAction` ON `IDSRules` (`SignatureAction`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureActionOverride` ON `IDSRules` (`SignatureActionOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignaturePriorityOverride` ON `IDSRules` (`SignaturePriorityOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureTargetOverride` ON `IDSRules` (`SignatureTargetOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureThresholdOverride` ON `IDSRules` (`SignatureThresholdOverride`);

ALTER TABLE `ConfGroups`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `ConfGroups` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `Hosts`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Hosts` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `Clusters`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Clusters` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `ConfigurationProfiles`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `ConfigurationProfiles` ALTER COLUMN `CreatedAt` DROP DEFAULT;

ALTER TABLE `Users`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Users` ALTER COLUMN `CreatedAt` DROP DEFAULT;

ALTER TABLE `Settings`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Settings` ALTER COLUMN `CreatedAt` DROP DEFAULT;

-- The performance indexes of the rules table, and what the 3.0.0 step's code reads or writes that
-- 2.9.0 lacks: the templates' scope and deployed rule count, and the rule deployment rows' columns
-- that the template consolidation groups on.
CREATE INDEX IF NOT EXISTS `IX_IDSRules_Status` ON `IDSRules` (`Status`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_Status_UpdatedAt` ON `IDSRules` (`Status`, `UpdatedAt`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_Status_DeploymentMode_DeploymentTemplateId_UpdatedAt` ON `IDSRules` (`Status`, `DeploymentMode`, `DeploymentTemplateId`, `UpdatedAt`);

ALTER TABLE `IdsRuleDeploymentTemplates`
    ADD COLUMN IF NOT EXISTS `WhereToDeploy` int NOT NULL,
    ADD COLUMN IF NOT EXISTS `DeployedRulesCount` int NOT NULL;

ALTER TABLE `IdsRuleToHostRelations`
    ADD COLUMN IF NOT EXISTS `IdsRuleId` bigint NULL,
    ADD COLUMN IF NOT EXISTS `CanonicalIdsRuleToHostRelationIdFont` longtext NULL,
    ADD COLUMN IF NOT EXISTS `RelatedJob` longtext NULL,
    ADD COLUMN IF NOT EXISTS `JobStartedAt` datetime(6) NULL,
    ADD COLUMN IF NOT EXISTS `JobEndedAt` datetime(6) NULL,
    ADD COLUMN IF NOT EXISTS `JobSucceeded` tinyint(1) NULL,
    ADD COLUMN IF NOT EXISTS `LastWarning` longtext NULL,
    ADD COLUMN IF NOT EXISTS `LastError` longtext NULL,
    ADD COLUMN IF NOT EXISTS `DeployedToHost` tinyint(1) NULL,
    ADD COLUMN IF NOT EXISTS `DeployedRulesHash` longtext NULL;

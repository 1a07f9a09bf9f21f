-- What the 2.9.0 step's code writes and 2.8.0 lacks: the deployment templates with their
-- cluster relationships, and the legacy rule deployment rows' template and policy columns.
CREATE TABLE IF NOT EXISTS `IdsRuleDeploymentTemplates` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(255) NOT NULL,
    `Description` varchar(1000) NULL,
    `NewClusterPolicy` int NOT NULL,
    `NewResourcePolicy` int NOT NULL,
    `CreatedBy` varchar(255) NOT NULL,
    `CreatedAt` datetime(6) NOT NULL,
    `UpdatedAt` datetime(6) NOT NULL,
    CONSTRAINT `PK_IdsRuleDeploymentTemplates` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_IdsRuleDeploymentTemplates_Name` ON `IdsRuleDeploymentTemplates` (`Name`);

CREATE TABLE IF NOT EXISTS `DeploymentTemplateClusterRelationship` (
    `TemplateId` bigint NOT NULL,
    `ClusterId` bigint NOT NULL,
    `RelationshipType` int NOT NULL,
    CONSTRAINT `PK_DeploymentTemplateClusterRelationship` PRIMARY KEY (`TemplateId`, `ClusterId`),
    CONSTRAINT `FK_DeploymentTemplateClusterRelationship_Clusters_ClusterId` FOREIGN KEY (`ClusterId`) REFERENCES `Clusters` (`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_DeploymentTemplateClusterRelationship_IdsRuleDeploymentTempl~` FOREIGN KEY (`TemplateId`) REFERENCES `IdsRuleDeploymentTemplates` (`Id`) ON DELETE RESTRICT
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_DeploymentTemplateClusterRelationship_ClusterId` ON `DeploymentTemplateClusterRelationship` (`ClusterId`);

ALTER TABLE `IdsRuleToHostRelations`
    ADD COLUMN IF NOT EXISTS `TemplateId` bigint NULL,
    ADD COLUMN IF NOT EXISTS `AutoDeployMode` int NOT NULL,
    ADD COLUMN IF NOT EXISTS `ScriptDeploymentSource` int NOT NULL;

ALTER TABLE `IdsRules`
    ADD COLUMN IF NOT EXISTS `MigratedFromV2` tinyint(1) NULL;

-- The roles and permissions, which the 2.9.0 schema has and the 2.7.0 one lacks.
CREATE TABLE IF NOT EXISTS `Roles` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(255) CHARACTER SET utf8mb4 NOT NULL,
    `Description` longtext CHARACTER SET utf8mb4 NULL,
    `IsBuiltIn` tinyint(1) NOT NULL,
    CONSTRAINT `PK_Roles` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_Roles_Name` ON `Roles` (`Name`);

CREATE TABLE IF NOT EXISTS `Permissions` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(255) CHARACTER SET utf8mb4 NOT NULL,
    `Group` longtext CHARACTER SET utf8mb4 NULL,
    `Description` longtext CHARACTER SET utf8mb4 NULL,
    CONSTRAINT `PK_Permissions` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_Permissions_Name` ON `Permissions` (`Name`);

CREATE TABLE IF NOT EXISTS `RolePermissions` (
    `RoleId` bigint NOT NULL,
    `PermissionId` bigint NOT NULL,
    CONSTRAINT `PK_RolePermissions` PRIMARY KEY (`RoleId`, `PermissionId`),
    CONSTRAINT `FK_RolePermissions_Permissions_PermissionId` FOREIGN KEY (`PermissionId`) REFERENCES `Permissions` (`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_RolePermissions_Roles_RoleId` FOREIGN KEY (`RoleId`) REFERENCES `Roles` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_RolePermissions_PermissionId` ON `RolePermissions` (`PermissionId`);
CREATE UNIQUE INDEX IF NOT EXISTS `IX_RolePermissions_RoleId_PermissionId` ON `RolePermissions` (`RoleId`, `PermissionId`);

CREATE TABLE IF NOT EXISTS `UserRoles` (
    `UserId` bigint NOT NULL,
    `RoleId` bigint NOT NULL,
    CONSTRAINT `PK_UserRoles` PRIMARY KEY (`UserId`, `RoleId`),
    CONSTRAINT `FK_UserRoles_Roles_RoleId` FOREIGN KEY (`RoleId`) REFERENCES `Roles` (`Id`) ON DELETE CASCADE,
    CONSTRAINT `FK_UserRoles_Users_UserId` FOREIGN KEY (`UserId`) REFERENCES `Users` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_UserRoles_RoleId_UserId` ON `UserRoles` (`RoleId`, `UserId`);

-- Job definitions table and the spJobs_* procedures that SqlJobDefinitionDataProvider calls.
CREATE TABLE IF NOT EXISTS tblJobDefinitions (
  fldGuid CHAR(36) NOT NULL PRIMARY KEY,
  fldName VARCHAR(50) NOT NULL,
  fldHostName VARCHAR(50) NULL,
  fldDescription VARCHAR(1000) NULL,
  fldSettingsXml LONGTEXT NULL,
  fldCommandXml LONGTEXT NULL,
  fldTriggerXml LONGTEXT NULL,
  fldUpdatedAt DATETIME NOT NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE spJobs_AddJobDefinition(IN jobDefinitionId CHAR(36), IN jobDefinitionName VARCHAR(50), IN jobHostName VARCHAR(50), IN jobDefinitionDescription VARCHAR(1000), IN settingsXml LONGTEXT, IN commandXml LONGTEXT, IN triggerXml LONGTEXT)
BEGIN
  INSERT INTO tblJobDefinitions (fldGuid, fldName, fldHostName, fldDescription, fldSettingsXml, fldCommandXml, fldTriggerXml, fldUpdatedAt)
  VALUES (jobDefinitionId, jobDefinitionName, jobHostName, jobDefinitionDescription, settingsXml, commandXml, triggerXml, NOW());
END //

CREATE OR REPLACE PROCEDURE spJobs_DeleteJobDefinition(IN jobDefinitionId CHAR(36))
BEGIN
  DELETE FROM tblJobDefinitions WHERE fldGuid = jobDefinitionId;
END //

CREATE OR REPLACE PROCEDURE spJobs_GetJobDefinition(IN jobDefinitionId CHAR(36))
BEGIN
  SELECT * FROM tblJobDefinitions WHERE fldGuid = jobDefinitionId;
END //

CREATE OR REPLACE PROCEDURE spJobs_GetJobDefinitionByName(IN jobName VARCHAR(50))
BEGIN
  SELECT * FROM tblJobDefinitions WHERE fldName = jobName;
END //

CREATE OR REPLACE PROCEDURE spJobs_GetJobDefinitions()
BEGIN
  SELECT * FROM tblJobDefinitions ORDER BY fldName;
END //

CREATE OR REPLACE PROCEDURE spJobs_GetJobDefinitionsByHostName(IN jobHostName VARCHAR(50))
BEGIN
  SELECT * FROM tblJobDefinitions WHERE fldHostName = jobHostName ORDER BY fldName;
END //

CREATE OR REPLACE PROCEDURE spJobs_UpdateJobDefinition(IN jobDefinitionId CHAR(36), IN jobDefinitionName VARCHAR(50), IN jobDefinitionDescription VARCHAR(1000), IN settingsXml LONGTEXT, IN commandXml LONGTEXT, IN triggerXml LONGTEXT)
BEGIN
  UPDATE tblJobDefinitions
  SET fldName = jobDefinitionName, fldDescription = jobDefinitionDescription, fldSettingsXml = settingsXml,
      fldCommandXml = commandXml, fldTriggerXml = triggerXml, fldUpdatedAt = NOW()
  WHERE fldGuid = jobDefinitionId;
END //

DELIMITER ;

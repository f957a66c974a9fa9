-- Source control procedures that SqlSourceControlDataProvider calls. Each workflow has a data table
-- (tblWfSCData + workflow id in "N" form) and a metadata table (tblWfSCMetaData + the same id).
-- The data table holds one state row per element (fldVersionId NULL: check-out flag, user, new
-- flag) and one row per checked-in version (XML, user, date); the metadata table holds each
-- version's label and description. Table names go into the statements; values go in as parameters.

DELIMITER //

-- Makes sure both tables exist with the columns the procedures use; the platform's table manager
-- may already have created them with their default key only.
CREATE OR REPLACE PROCEDURE spSC_EnsureTables(IN dataTable VARCHAR(64), IN metaDataTable VARCHAR(64))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = dataTable AND column_name = 'fldIsNew') THEN
    SET @sc_sql = CONCAT('CREATE TABLE IF NOT EXISTS `', dataTable, '` (fldId INT NOT NULL AUTO_INCREMENT PRIMARY KEY)');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
    SET @sc_sql = CONCAT('ALTER TABLE `', dataTable, '`',
      ' ADD COLUMN IF NOT EXISTS fldWorkflowElementId CHAR(36) NOT NULL,',
      ' ADD COLUMN IF NOT EXISTS fldWorkflowElementType CHAR(36) NOT NULL,',
      ' ADD COLUMN IF NOT EXISTS fldVersionId INT NULL,',
      ' ADD COLUMN IF NOT EXISTS fldXml LONGTEXT NULL,',
      ' ADD COLUMN IF NOT EXISTS fldUserId INT NOT NULL DEFAULT 0,',
      ' ADD COLUMN IF NOT EXISTS fldCheckInDate DATETIME NULL,',
      ' ADD COLUMN IF NOT EXISTS fldIsCheckedout TINYINT(1) NOT NULL DEFAULT 0,',
      ' ADD COLUMN IF NOT EXISTS fldIsNew TINYINT(1) NOT NULL DEFAULT 0');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
  END IF;
  IF NOT EXISTS (SELECT 1 FROM information_schema.columns WHERE table_schema = DATABASE() AND table_name = metaDataTable AND column_name = 'fldDescription') THEN
    SET @sc_sql = CONCAT('CREATE TABLE IF NOT EXISTS `', metaDataTable, '` (fldId INT NOT NULL AUTO_INCREMENT PRIMARY KEY)');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
    SET @sc_sql = CONCAT('ALTER TABLE `', metaDataTable, '`',
      ' ADD COLUMN IF NOT EXISTS fldVersionId INT NOT NULL,',
      ' ADD COLUMN IF NOT EXISTS fldLabelName VARCHAR(255) NULL,',
      ' ADD COLUMN IF NOT EXISTS fldDescription TEXT NULL');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
  END IF;
END //

-- Adds a version (next id of the workflow) with its label, and leaves the element checked in and
-- not new; refused for an element another user holds.
CREATE OR REPLACE PROCEDURE spSC_CheckIn(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN xml LONGTEXT, IN labelName VARCHAR(255), IN description TEXT, IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_sql = CONCAT('SELECT COUNT(*), COALESCE(MAX(fldIsCheckedout), 0), COALESCE(MAX(fldUserId), 0) INTO @sc_found, @sc_checkedout, @sc_user FROM `', sourceControlTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NULL');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
  IF @sc_checkedout = 1 AND @sc_user <> userId THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The element is checked out by another user.';
  END IF;
  SET @sc_sql = CONCAT('SELECT COALESCE(MAX(fldVersionId), 0) + 1 INTO @sc_version FROM `', sourceControlTable, '`');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
  SET @sc_sql = CONCAT('INSERT INTO `', sourceControlTable, '` (fldWorkflowElementId, fldWorkflowElementType, fldVersionId, fldXml, fldUserId, fldCheckInDate) VALUES (?, ?, ?, ?, ?, NOW())');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType, @sc_version, xml, userId; DEALLOCATE PREPARE sc_stmt;
  SET @sc_sql = CONCAT('INSERT INTO `', sourceControlMetaDataTable, '` (fldVersionId, fldLabelName, fldDescription) VALUES (?, ?, ?)');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING @sc_version, labelName, description; DEALLOCATE PREPARE sc_stmt;
  IF @sc_found > 0 THEN
    SET @sc_sql = CONCAT('UPDATE `', sourceControlTable, '` SET fldIsCheckedout = 0, fldUserId = 0, fldIsNew = 0 WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NULL');
  ELSE
    SET @sc_sql = CONCAT('INSERT INTO `', sourceControlTable, '` (fldWorkflowElementId, fldWorkflowElementType, fldUserId, fldIsCheckedout, fldIsNew) VALUES (?, ?, 0, 0, 0)');
  END IF;
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
END //

-- Checks the element out for the user (a new record is new when the element has no version);
-- refused when another user holds it. Recursive also takes every free element of the workflow.
CREATE OR REPLACE PROCEDURE spSC_Checkout(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN `recursive` TINYINT(1))
BEGIN
  DECLARE dataTable VARCHAR(64) DEFAULT CONCAT('tblWfSCData', LOWER(REPLACE(workflowId, '-', '')));
  CALL spSC_EnsureTables(dataTable, CONCAT('tblWfSCMetaData', LOWER(REPLACE(workflowId, '-', ''))));
  SET @sc_sql = CONCAT('SELECT COUNT(*), COALESCE(MAX(fldIsCheckedout), 0), COALESCE(MAX(fldUserId), 0) INTO @sc_found, @sc_checkedout, @sc_user FROM `', dataTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NULL');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
  IF @sc_checkedout = 1 AND @sc_user <> userId THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The element is checked out by another user.';
  END IF;
  IF @sc_found = 0 THEN
    SET @sc_sql = CONCAT('INSERT INTO `', dataTable, '` (fldWorkflowElementId, fldWorkflowElementType, fldUserId, fldIsCheckedout, fldIsNew)',
      ' SELECT ?, ?, ?, 1, COUNT(*) = 0 FROM `', dataTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NOT NULL');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType, userId, workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
  ELSEIF @sc_checkedout = 0 THEN
    SET @sc_sql = CONCAT('UPDATE `', dataTable, '` SET fldIsCheckedout = 1, fldUserId = ? WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NULL');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId, workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
  END IF;
  IF `recursive` THEN
    SET @sc_sql = CONCAT('UPDATE `', dataTable, '` SET fldIsCheckedout = 1, fldUserId = ? WHERE fldVersionId IS NULL AND fldIsCheckedout = 0');
    PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId; DEALLOCATE PREPARE sc_stmt;
  END IF;
END //

-- Releases what this user holds (recursive: all of it in the workflow); a new element with no
-- version loses its record. An element this user does not hold is left as it is.
CREATE OR REPLACE PROCEDURE spSC_UndoCheckout(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN `recursive` TINYINT(1))
BEGIN
  DECLARE dataTable VARCHAR(64) DEFAULT CONCAT('tblWfSCData', LOWER(REPLACE(workflowId, '-', '')));
  DECLARE held VARCHAR(200) DEFAULT ' WHERE fldVersionId IS NULL AND fldIsCheckedout = 1 AND fldUserId = ? AND (? OR (fldWorkflowElementId = ? AND fldWorkflowElementType = ?))';
  CALL spSC_EnsureTables(dataTable, CONCAT('tblWfSCMetaData', LOWER(REPLACE(workflowId, '-', ''))));
  SET @sc_sql = CONCAT('DELETE FROM `', dataTable, '`', held, ' AND fldIsNew = 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId, `recursive`, workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
  SET @sc_sql = CONCAT('UPDATE `', dataTable, '` SET fldIsCheckedout = 0, fldUserId = 0', held);
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId, `recursive`, workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
END //

CREATE OR REPLACE PROCEDURE spSC_GetLatestWorkflowElementXml(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_sql = CONCAT('SELECT fldXml FROM `', sourceControlTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NOT NULL ORDER BY fldVersionId DESC LIMIT 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
END //

CREATE OR REPLACE PROCEDURE spSC_IsCheckedout(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN sourceControlTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, REPLACE(sourceControlTable, 'tblWfSCData', 'tblWfSCMetaData'));
  SET @sc_sql = CONCAT('SELECT fldIsCheckedout, fldUserId, fldIsNew FROM `', sourceControlTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NULL');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
END //

CREATE OR REPLACE PROCEDURE spSC_GetWorkflowElementsStatus(IN workflowId CHAR(36), IN sourceControlTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, REPLACE(sourceControlTable, 'tblWfSCData', 'tblWfSCMetaData'));
  SET @sc_sql = CONCAT('SELECT fldWorkflowElementId, fldWorkflowElementType, fldUserId, fldIsNew FROM `', sourceControlTable, '` WHERE fldVersionId IS NULL AND fldIsCheckedout = 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt; DEALLOCATE PREPARE sc_stmt;
END //

CREATE OR REPLACE PROCEDURE spSC_GetCheckedoutByUser(IN workflowId CHAR(36), IN userId INT, IN sourceControlTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, REPLACE(sourceControlTable, 'tblWfSCData', 'tblWfSCMetaData'));
  SET @sc_sql = CONCAT('SELECT fldWorkflowElementId, fldWorkflowElementType, fldUserId, fldIsNew FROM `', sourceControlTable, '` WHERE fldVersionId IS NULL AND fldIsCheckedout = 1 AND fldUserId = ?');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId; DEALLOCATE PREPARE sc_stmt;
END //

-- Every recorded element that no other user holds, with its flags.
CREATE OR REPLACE PROCEDURE spSC_GetCanGetVersionByUser(IN workflowId CHAR(36), IN userId INT, IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_sql = CONCAT('SELECT fldWorkflowElementId, fldWorkflowElementType, fldIsCheckedout AS fldIsCheckedOut, fldUserId, fldIsNew FROM `', sourceControlTable, '` WHERE fldVersionId IS NULL AND (fldIsCheckedout = 0 OR fldUserId = ?)');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING userId; DEALLOCATE PREPARE sc_stmt;
END //

CREATE OR REPLACE PROCEDURE spSC_GetVersions(IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_sql = CONCAT('SELECT d.fldVersionId, m.fldLabelName, m.fldDescription, CAST(d.fldUserId AS CHAR) AS fldUserDisplayName, d.fldCheckInDate, d.fldWorkflowElementId, d.fldWorkflowElementType',
    ' FROM `', sourceControlTable, '` d LEFT JOIN `', sourceControlMetaDataTable, '` m ON m.fldVersionId = d.fldVersionId',
    ' WHERE d.fldWorkflowElementId = ? AND d.fldWorkflowElementType = ? AND d.fldVersionId IS NOT NULL ORDER BY d.fldVersionId DESC');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType; DEALLOCATE PREPARE sc_stmt;
END //

-- By label: the element's latest version with that label; else its latest version at or before versionId.
CREATE OR REPLACE PROCEDURE spSC_GetWorkflowElementXmlByVersion(IN workflowId CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN versionId INT, IN labelName VARCHAR(255), IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_sql = CONCAT('SELECT d.fldXml FROM `', sourceControlTable, '` d JOIN `', sourceControlMetaDataTable, '` m ON m.fldVersionId = d.fldVersionId',
    ' WHERE d.fldWorkflowElementId = ? AND d.fldWorkflowElementType = ? AND IF(? <> '''', m.fldLabelName = ?, d.fldVersionId <= ?)',
    ' ORDER BY d.fldVersionId DESC LIMIT 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType, COALESCE(labelName, ''), labelName, versionId; DEALLOCATE PREPARE sc_stmt;
END //

-- The child's version nearest in id to the version chosen (by label or by number) for the parent.
CREATE OR REPLACE PROCEDURE spSC_GetWorkflowElementXmlClosestToParentVersion(IN workflowId CHAR(36), IN parentWorkflowElementId CHAR(36), IN parentWorkflowElementType CHAR(36), IN workflowElementId CHAR(36), IN workflowElementType CHAR(36), IN userId INT, IN versionId INT, IN labelName VARCHAR(255), IN sourceControlTable VARCHAR(64), IN sourceControlMetaDataTable VARCHAR(64))
BEGIN
  CALL spSC_EnsureTables(sourceControlTable, sourceControlMetaDataTable);
  SET @sc_parent = NULL;
  SET @sc_sql = CONCAT('SELECT d.fldVersionId INTO @sc_parent FROM `', sourceControlTable, '` d JOIN `', sourceControlMetaDataTable, '` m ON m.fldVersionId = d.fldVersionId',
    ' WHERE d.fldWorkflowElementId = ? AND d.fldWorkflowElementType = ? AND IF(? <> '''', m.fldLabelName = ?, d.fldVersionId <= ?)',
    ' ORDER BY d.fldVersionId DESC LIMIT 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING parentWorkflowElementId, parentWorkflowElementType, COALESCE(labelName, ''), labelName, versionId; DEALLOCATE PREPARE sc_stmt;
  SET @sc_sql = CONCAT('SELECT fldXml FROM `', sourceControlTable, '` WHERE fldWorkflowElementId = ? AND fldWorkflowElementType = ? AND fldVersionId IS NOT NULL AND ? IS NOT NULL',
    ' ORDER BY ABS(fldVersionId - ?), fldVersionId LIMIT 1');
  PREPARE sc_stmt FROM @sc_sql; EXECUTE sc_stmt USING workflowElementId, workflowElementType, @sc_parent, @sc_parent; DEALLOCATE PREPARE sc_stmt;
END //

DELIMITER ;

-- Agency as given plain SQL reads it unquoted (SELECT Id, Name FROM Agency WHERE Id IN @Ids).
DROP VIEW IF EXISTS agency CASCADE;
CREATE VIEW agency AS SELECT "Id" AS id, "Name" AS name FROM "Agency";

-- OrderPackage as given plain SQL reads it unquoted (SELECT OrderId, SUM(SubTotalWeight) FROM
-- OrderPackage WHERE OrderId IN @orderIds AND IsDeleted = 0 ...); the bit column as an integer.
DROP VIEW IF EXISTS orderpackage CASCADE;
CREATE VIEW orderpackage AS
SELECT "Id" AS id, "OrderId" AS orderid, "SubTotalWeight" AS subtotalweight, "IsDeleted"::integer AS isdeleted
  FROM "OrderPackages";

-- Customers by their managing salesperson (Customer.ManagerId, @SaleIds a comma-separated list of
-- user ids; null means every salesperson) with their ordering as of @AsOfDate: the last order made
-- up to then, and the orders delivered successfully (Delivered or Completed) in the three months
-- before it. A customer with such an order is active; @IsActive, when given, keeps only the
-- active (true) or inactive (false) ones.
DROP FUNCTION IF EXISTS sp_GetActiveCustomersBySale(timestamptz, text, boolean);
CREATE FUNCTION sp_GetActiveCustomersBySale("AsOfDate" timestamptz, "SaleIds" text, "IsActive" boolean)
RETURNS TABLE("CustomerId" integer, "FullName" text, "PhoneNumber" text, "ManagerId" integer,
    "ManagerUserName" text, "LastOrderTime" timestamptz, "DaysSinceLastOrder" integer,
    "OrderCount" integer, "IsActive" boolean)
LANGUAGE sql AS $$
    WITH ids AS (
        SELECT NULLIF(trim(x), '')::integer AS id FROM unnest(string_to_array(coalesce($2, ''), ',')) x
    ), c AS (
        SELECT c."Id", c."FullName", c."PhoneNumber", c."ManagerId",
               (SELECT max(o."CreatedTime") FROM "Orders" o
                 WHERE o."CustomerId" = c."Id" AND NOT o."IsDeleted" AND o."CreatedTime" <= $1) AS last_order,
               (SELECT count(*) FROM "Orders" o JOIN "OrderOps" p ON p."Id" = o."Id"
                 WHERE o."CustomerId" = c."Id" AND NOT o."IsDeleted"
                   AND p."Status" IN (7, 9) -- OrderStatus.Delivered, Completed
                   AND coalesce(p."DeliveryDate", o."CreatedTime") > $1 - interval '3 months'
                   AND coalesce(p."DeliveryDate", o."CreatedTime") <= $1)::integer AS delivered
          FROM "Customers" c
         WHERE NOT c."IsDeleted"
           AND (NOT EXISTS (SELECT 1 FROM ids WHERE id IS NOT NULL) OR c."ManagerId" IN (SELECT id FROM ids))
    )
    SELECT c."Id", coalesce(c."FullName", '')::text, coalesce(c."PhoneNumber", '')::text, c."ManagerId",
           coalesce(u."UserName", '')::text, c.last_order,
           ($1::date - c.last_order::date)::integer, c.delivered, c.delivered > 0
      FROM c
      LEFT JOIN "AspNetUsers" u ON u."Id" = c."ManagerId"
     WHERE $3 IS NULL OR (c.delivered > 0) = $3
     ORDER BY c."ManagerId", c."Id";
$$;

-- The customers of the sales SaleIds (CSV of Customers.ManagerId; null = every sale) with their
-- ordering as of AsOfDate: the orders created in the three months up to AsOfDate (OrderCount, not
-- cancelled: OrderOps.Status 8, 56), the last order up to AsOfDate (LastOrderTime, DaysSinceLastOrder).
-- A customer is active with at least one order delivered (Status 7, 9, 17, 21, 23, 53, 60) in those
-- three months. IsActive keeps only the active (true) or inactive (false) ones; null keeps all.
DROP FUNCTION IF EXISTS sp_GetActiveCustomersBySale(timestamptz, text, boolean);
CREATE FUNCTION sp_GetActiveCustomersBySale("AsOfDate" timestamptz, "SaleIds" text DEFAULT NULL, "IsActive" boolean DEFAULT NULL)
RETURNS TABLE("CustomerId" integer, "FullName" text, "PhoneNumber" text, "ManagerId" integer, "ManagerUserName" text,
              "LastOrderTime" timestamptz, "DaysSinceLastOrder" integer, "OrderCount" integer, "IsActive" boolean)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."CustomerId" AS customer_id,
               max(o."CreatedTime") AS last_order,
               count(*) FILTER (WHERE o."CreatedTime" > "AsOfDate" - interval '3 months')::integer AS n,
               bool_or(o."CreatedTime" > "AsOfDate" - interval '3 months'
                       AND COALESCE(op."Status", 0) IN (7,9,17,21,23,53,60)) AS active
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
         WHERE NOT o."IsDeleted" AND COALESCE(op."Status", 0) NOT IN (8,56) AND o."CreatedTime" <= "AsOfDate"
         GROUP BY o."CustomerId"
    )
    SELECT c."Id", COALESCE(c."FullName", '')::text, COALESCE(c."PhoneNumber", '')::text, c."ManagerId",
           COALESCE(m."UserName", '')::text, o.last_order,
           (date_trunc('day', "AsOfDate")::date - o.last_order::date)::integer,
           COALESCE(o.n, 0), COALESCE(o.active, false)
      FROM "Customers" c
      LEFT JOIN o ON o.customer_id = c."Id"
      LEFT JOIN "AspNetUsers" m ON m."Id" = c."ManagerId"
     WHERE NOT c."IsDeleted"
       AND ("SaleIds" IS NULL OR c."ManagerId" = ANY (string_to_array("SaleIds", ',')::integer[]))
       AND (sp_GetActiveCustomersBySale."IsActive" IS NULL OR COALESCE(o.active, false) = sp_GetActiveCustomersBySale."IsActive")
     ORDER BY c."ManagerId", o.last_order DESC NULLS LAST, c."Id";
$$;

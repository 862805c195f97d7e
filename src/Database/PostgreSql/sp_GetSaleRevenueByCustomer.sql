-- Revenue per customer (Order.CustomerId) for the orders created between StartDate and EndDate
-- (both null = every order), narrowed to CustomerId, CustomerIds (CSV) and the sale SaleId
-- (Order.SaleId), a page at a time (PageNumber from 1), highest revenue first, with the count of
-- customers repeated on every row (TotalRecords). Revenue, collect amount and states as in
-- sp_GetSaleRevenueStatistics; ManagerId is the customer's manager.
DROP FUNCTION IF EXISTS sp_GetSaleRevenueByCustomer(timestamptz, timestamptz, integer, text, integer, integer, integer);
CREATE FUNCTION sp_GetSaleRevenueByCustomer("StartDate" timestamptz DEFAULT NULL, "EndDate" timestamptz DEFAULT NULL,
                                            "CustomerId" integer DEFAULT NULL, "CustomerIds" text DEFAULT NULL,
                                            "SaleId" integer DEFAULT NULL, "PageNumber" integer DEFAULT 1, "PageSize" integer DEFAULT 25)
RETURNS TABLE("CustomerId" integer, "CustomerCode" text, "CustomerName" text, "CustomerPhone" text,
              "ManagerId" integer, "ManagerName" text,
              "TotalOrders" integer, "TotalRevenue" numeric, "TotalCollectAmount" numeric,
              "WaitPickup" integer, "WaitPickupRevenue" numeric, "WaitPickupCollectAmount" numeric,
              "Picking" integer, "PickingRevenue" numeric, "PickingCollectAmount" numeric,
              "PickupFailed" integer, "PickupFailedRevenue" numeric, "PickupFailedCollectAmount" numeric,
              "Transporting" integer, "TransportingRevenue" numeric, "TransportingCollectAmount" numeric,
              "Delivering" integer, "DeliveringRevenue" numeric, "DeliveringCollectAmount" numeric,
              "DeliveryFailed" integer, "DeliveryFailedRevenue" numeric, "DeliveryFailedCollectAmount" numeric,
              "DeliverySuccess" integer, "DeliverySuccessRevenue" numeric, "DeliverySuccessCollectAmount" numeric,
              "Cancelled" integer, "CancelledRevenue" numeric, "CancelledCollectAmount" numeric,
              "TotalRecords" integer)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."CustomerId" AS customer_id, COALESCE(f."TotalFee", 0) AS rev, COALESCE(f."CollectAmount", 0) AS col,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s = 5 THEN 2
                    WHEN s IN (12,45) THEN 3
                    WHEN s IN (6,24) THEN 5
                    WHEN s IN (10,11,13,14,15,28,31,38,39,40,44,46) THEN 6
                    WHEN s IN (7,9,17,21,23,53,60) THEN 7
                    WHEN s IN (8,56) THEN 8
                    ELSE 4 END AS st
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) x
         WHERE NOT o."IsDeleted"
           AND ("StartDate" IS NULL OR o."CreatedTime" >= "StartDate")
           AND ("EndDate" IS NULL OR o."CreatedTime" <= "EndDate")
           AND (sp_GetSaleRevenueByCustomer."CustomerId" IS NULL OR o."CustomerId" = sp_GetSaleRevenueByCustomer."CustomerId")
           AND ("CustomerIds" IS NULL OR o."CustomerId" = ANY (string_to_array("CustomerIds", ',')::integer[]))
           AND (sp_GetSaleRevenueByCustomer."SaleId" IS NULL OR o."SaleId" = sp_GetSaleRevenueByCustomer."SaleId")
    ), per_customer AS (
        SELECT customer_id,
               count(*)::integer AS n, COALESCE(sum(rev), 0) AS rev, COALESCE(sum(col), 0) AS col,
               count(*) FILTER (WHERE st = 1)::integer AS n1, COALESCE(sum(rev) FILTER (WHERE st = 1), 0) AS r1, COALESCE(sum(col) FILTER (WHERE st = 1), 0) AS c1,
               count(*) FILTER (WHERE st = 2)::integer AS n2, COALESCE(sum(rev) FILTER (WHERE st = 2), 0) AS r2, COALESCE(sum(col) FILTER (WHERE st = 2), 0) AS c2,
               count(*) FILTER (WHERE st = 3)::integer AS n3, COALESCE(sum(rev) FILTER (WHERE st = 3), 0) AS r3, COALESCE(sum(col) FILTER (WHERE st = 3), 0) AS c3,
               count(*) FILTER (WHERE st = 4)::integer AS n4, COALESCE(sum(rev) FILTER (WHERE st = 4), 0) AS r4, COALESCE(sum(col) FILTER (WHERE st = 4), 0) AS c4,
               count(*) FILTER (WHERE st = 5)::integer AS n5, COALESCE(sum(rev) FILTER (WHERE st = 5), 0) AS r5, COALESCE(sum(col) FILTER (WHERE st = 5), 0) AS c5,
               count(*) FILTER (WHERE st = 6)::integer AS n6, COALESCE(sum(rev) FILTER (WHERE st = 6), 0) AS r6, COALESCE(sum(col) FILTER (WHERE st = 6), 0) AS c6,
               count(*) FILTER (WHERE st = 7)::integer AS n7, COALESCE(sum(rev) FILTER (WHERE st = 7), 0) AS r7, COALESCE(sum(col) FILTER (WHERE st = 7), 0) AS c7,
               count(*) FILTER (WHERE st = 8)::integer AS n8, COALESCE(sum(rev) FILTER (WHERE st = 8), 0) AS r8, COALESCE(sum(col) FILTER (WHERE st = 8), 0) AS c8
          FROM o GROUP BY customer_id
    )
    SELECT c."Id", COALESCE(c."UserName", '')::text, COALESCE(c."FullName", '')::text, COALESCE(c."PhoneNumber", '')::text,
           NULLIF(c."ManagerId", 0), COALESCE(NULLIF(m."FullName", ''), m."UserName", '')::text,
           p.n, p.rev, p.col, p.n1, p.r1, p.c1, p.n2, p.r2, p.c2, p.n3, p.r3, p.c3, p.n4, p.r4, p.c4,
           p.n5, p.r5, p.c5, p.n6, p.r6, p.c6, p.n7, p.r7, p.c7, p.n8, p.r8, p.c8,
           (count(*) OVER ())::integer
      FROM per_customer p
      JOIN "Customers" c ON c."Id" = p.customer_id
      LEFT JOIN "AspNetUsers" m ON m."Id" = c."ManagerId"
     ORDER BY p.rev DESC, c."Id"
     OFFSET (GREATEST(COALESCE("PageNumber", 1), 1) - 1) * GREATEST(COALESCE("PageSize", 25), 1)
     LIMIT GREATEST(COALESCE("PageSize", 25), 1);
$$;

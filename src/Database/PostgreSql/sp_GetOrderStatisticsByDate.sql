-- Orders per creation day between StartDate and EndDate, narrowed to the sale SaleId, by state of
-- OrderOps.Status: WaitPickup (0,1,2,3,4,16,18,19,22,42,48,52), Picking (5), PickupFailed (12,45),
-- Delivering (6,24), Delivered (7,9,17,21,23,53,60), DeliveryFailed (delivery failed or returned:
-- 10,11,13,14,15,28,31,38,40,44,46), Cancelled (8,56), LostOrDamaged (destroyed or failed:
-- 39,49,50,51), InTransit (the rest). InStorage counts, beside them, the orders lying in a warehouse
-- (29 Warehoused, 37 Storing).
-- Parameters whose names are also column names are read as sp_...."Name".
DROP FUNCTION IF EXISTS sp_GetOrderStatisticsByDate(timestamptz, timestamptz, integer);
CREATE FUNCTION sp_GetOrderStatisticsByDate("StartDate" timestamptz, "EndDate" timestamptz, "SaleId" integer DEFAULT NULL)
RETURNS TABLE("OrderDate" date, "TotalOrders" integer, "WaitPickup" integer, "Picking" integer, "PickupFailed" integer,
              "InTransit" integer, "Delivering" integer, "Delivered" integer, "DeliveryFailed" integer,
              "Cancelled" integer, "LostOrDamaged" integer, "InStorage" integer)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."CreatedTime"::date AS day, s,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s = 5 THEN 2
                    WHEN s IN (12,45) THEN 3
                    WHEN s IN (6,24) THEN 5
                    WHEN s IN (7,9,17,21,23,53,60) THEN 6
                    WHEN s IN (10,11,13,14,15,28,31,38,40,44,46) THEN 7
                    WHEN s IN (8,56) THEN 8
                    WHEN s IN (39,49,50,51) THEN 9
                    ELSE 4 END AS st
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) x
         WHERE NOT o."IsDeleted"
           AND ("StartDate" IS NULL OR o."CreatedTime" >= "StartDate")
           AND ("EndDate" IS NULL OR o."CreatedTime" <= "EndDate")
           AND (sp_GetOrderStatisticsByDate."SaleId" IS NULL OR o."SaleId" = sp_GetOrderStatisticsByDate."SaleId")
    )
    SELECT day, count(*)::integer,
           count(*) FILTER (WHERE st = 1)::integer, count(*) FILTER (WHERE st = 2)::integer,
           count(*) FILTER (WHERE st = 3)::integer, count(*) FILTER (WHERE st = 4)::integer,
           count(*) FILTER (WHERE st = 5)::integer, count(*) FILTER (WHERE st = 6)::integer,
           count(*) FILTER (WHERE st = 7)::integer, count(*) FILTER (WHERE st = 8)::integer,
           count(*) FILTER (WHERE st = 9)::integer, count(*) FILTER (WHERE s IN (29,37))::integer
      FROM o GROUP BY day ORDER BY day;
$$;

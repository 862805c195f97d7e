-- Revenue per day. Each range given (created: StartDate-EndDate on Order.CreatedTime; pickup:
-- OrderOps.PickupTime; successful delivery: OrderOps.DeliveryDate) narrows the orders; the rows are
-- the days of the first range given (created, else pickup, else delivery), narrowed to SaleId.
-- Revenue is OrderFin.TotalFee, the collect amount OrderFin.CollectAmount. The states by
-- OrderOps.Status: WaitPickup (0,1,2,3,4,16,18,19,22,42,48,52), Picking (5,12,45), Picked (25),
-- InWarehouse (29,35,37,43), Delivering (6,13,24 and returns 10,11,14,15,28,31,38,39,40,44,46),
-- Delivered (7,9,17,21,23,53,60), Cancelled (8,56), OutWarehouse (the rest).
DROP FUNCTION IF EXISTS sp_GetOrderRevenueStatisticsByDate(timestamptz, timestamptz, integer, timestamptz, timestamptz, timestamptz, timestamptz);
CREATE FUNCTION sp_GetOrderRevenueStatisticsByDate("StartDate" timestamptz DEFAULT NULL, "EndDate" timestamptz DEFAULT NULL,
                                                   "SaleId" integer DEFAULT NULL,
                                                   "PickupStartDate" timestamptz DEFAULT NULL, "PickupEndDate" timestamptz DEFAULT NULL,
                                                   "DeliveryStartDate" timestamptz DEFAULT NULL, "DeliveryEndDate" timestamptz DEFAULT NULL)
RETURNS TABLE("OrderDate" date, "TotalOrders" integer, "TotalRevenue" numeric, "TotalCollectAmount" numeric,
              "WaitPickup" integer, "WaitPickupRevenue" numeric, "WaitPickupCollectAmount" numeric,
              "Picking" integer, "PickingRevenue" numeric, "PickingCollectAmount" numeric,
              "Picked" integer, "PickedRevenue" numeric, "PickedCollectAmount" numeric,
              "InWarehouse" integer, "InWarehouseRevenue" numeric, "InWarehouseCollectAmount" numeric,
              "OutWarehouse" integer, "OutWarehouseRevenue" numeric, "OutWarehouseCollectAmount" numeric,
              "Delivering" integer, "DeliveringRevenue" numeric, "DeliveringCollectAmount" numeric,
              "Delivered" integer, "DeliveredRevenue" numeric, "DeliveredCollectAmount" numeric,
              "Cancelled" integer, "CancelledRevenue" numeric, "CancelledCollectAmount" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT (CASE WHEN "StartDate" IS NOT NULL AND "EndDate" IS NOT NULL THEN o."CreatedTime"
                     WHEN "PickupStartDate" IS NOT NULL AND "PickupEndDate" IS NOT NULL THEN op."PickupTime"
                     ELSE op."DeliveryDate" END)::date AS day,
               COALESCE(f."TotalFee", 0) AS rev, COALESCE(f."CollectAmount", 0) AS col,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (5,12,45) THEN 2
                    WHEN s = 25 THEN 3
                    WHEN s IN (29,35,37,43) THEN 4
                    WHEN s IN (6,13,24,10,11,14,15,28,31,38,39,40,44,46) THEN 6
                    WHEN s IN (7,9,17,21,23,53,60) THEN 7
                    WHEN s IN (8,56) THEN 8
                    ELSE 5 END AS st
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) x
         WHERE NOT o."IsDeleted"
           AND (sp_GetOrderRevenueStatisticsByDate."SaleId" IS NULL OR o."SaleId" = sp_GetOrderRevenueStatisticsByDate."SaleId")
           AND ("StartDate" IS NULL OR "EndDate" IS NULL OR o."CreatedTime" BETWEEN "StartDate" AND "EndDate")
           AND ("PickupStartDate" IS NULL OR "PickupEndDate" IS NULL OR op."PickupTime" BETWEEN "PickupStartDate" AND "PickupEndDate")
           AND ("DeliveryStartDate" IS NULL OR "DeliveryEndDate" IS NULL OR op."DeliveryDate" BETWEEN "DeliveryStartDate" AND "DeliveryEndDate")
    )
    SELECT day, count(*)::integer, COALESCE(sum(rev), 0), COALESCE(sum(col), 0),
           count(*) FILTER (WHERE st = 1)::integer, COALESCE(sum(rev) FILTER (WHERE st = 1), 0), COALESCE(sum(col) FILTER (WHERE st = 1), 0),
           count(*) FILTER (WHERE st = 2)::integer, COALESCE(sum(rev) FILTER (WHERE st = 2), 0), COALESCE(sum(col) FILTER (WHERE st = 2), 0),
           count(*) FILTER (WHERE st = 3)::integer, COALESCE(sum(rev) FILTER (WHERE st = 3), 0), COALESCE(sum(col) FILTER (WHERE st = 3), 0),
           count(*) FILTER (WHERE st = 4)::integer, COALESCE(sum(rev) FILTER (WHERE st = 4), 0), COALESCE(sum(col) FILTER (WHERE st = 4), 0),
           count(*) FILTER (WHERE st = 5)::integer, COALESCE(sum(rev) FILTER (WHERE st = 5), 0), COALESCE(sum(col) FILTER (WHERE st = 5), 0),
           count(*) FILTER (WHERE st = 6)::integer, COALESCE(sum(rev) FILTER (WHERE st = 6), 0), COALESCE(sum(col) FILTER (WHERE st = 6), 0),
           count(*) FILTER (WHERE st = 7)::integer, COALESCE(sum(rev) FILTER (WHERE st = 7), 0), COALESCE(sum(col) FILTER (WHERE st = 7), 0),
           count(*) FILTER (WHERE st = 8)::integer, COALESCE(sum(rev) FILTER (WHERE st = 8), 0), COALESCE(sum(col) FILTER (WHERE st = 8), 0)
      FROM o WHERE day IS NOT NULL
     GROUP BY day ORDER BY day;
$$;

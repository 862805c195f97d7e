-- Revenue per sale (Order.SaleId) for the orders created between StartDate and EndDate (both null =
-- every order), narrowed to SaleId, or else to SaleIds (CSV). Revenue is OrderFin.TotalFee, the
-- collect amount OrderFin.CollectAmount. The states by OrderOps.Status: WaitPickup
-- (0,1,2,3,4,16,18,19,22,42,48,52), Picking (5), PickupFailed (12,45), Delivering (6,24),
-- DeliveryFailed (delivery failed or returned: 10,11,13,14,15,28,31,38,39,40,44,46), DeliverySuccess
-- (7,9,17,21,23,53,60), Cancelled (8,56), Transporting (the rest). Only orders whose sale is a user
-- are counted (SaleId 0 is the callers' total row).
DROP FUNCTION IF EXISTS sp_GetSaleRevenueStatistics(timestamptz, timestamptz, integer, text);
CREATE FUNCTION sp_GetSaleRevenueStatistics("StartDate" timestamptz DEFAULT NULL, "EndDate" timestamptz DEFAULT NULL,
                                            "SaleId" integer DEFAULT NULL, "SaleIds" text DEFAULT NULL)
RETURNS TABLE("SaleId" integer, "SaleName" text, "SalePhoneNumber" text,
              "TotalOrders" integer, "TotalRevenue" numeric, "TotalCollectAmount" numeric,
              "WaitPickup" integer, "WaitPickupRevenue" numeric, "WaitPickupCollectAmount" numeric,
              "Picking" integer, "PickingRevenue" numeric, "PickingCollectAmount" numeric,
              "PickupFailed" integer, "PickupFailedRevenue" numeric, "PickupFailedCollectAmount" numeric,
              "Transporting" integer, "TransportingRevenue" numeric, "TransportingCollectAmount" numeric,
              "Delivering" integer, "DeliveringRevenue" numeric, "DeliveringCollectAmount" numeric,
              "DeliveryFailed" integer, "DeliveryFailedRevenue" numeric, "DeliveryFailedCollectAmount" numeric,
              "DeliverySuccess" integer, "DeliverySuccessRevenue" numeric, "DeliverySuccessCollectAmount" numeric,
              "Cancelled" integer, "CancelledRevenue" numeric, "CancelledCollectAmount" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."SaleId" AS sale_id, COALESCE(f."TotalFee", 0) AS rev, COALESCE(f."CollectAmount", 0) AS col,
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
           AND CASE WHEN sp_GetSaleRevenueStatistics."SaleId" IS NOT NULL THEN o."SaleId" = sp_GetSaleRevenueStatistics."SaleId"
                    WHEN "SaleIds" IS NOT NULL THEN o."SaleId" = ANY (string_to_array("SaleIds", ',')::integer[])
                    ELSE true END
    )
    SELECT u."Id", COALESCE(NULLIF(u."FullName", ''), u."UserName", '')::text, COALESCE(u."PhoneNumber", '')::text,
           count(*)::integer, COALESCE(sum(rev), 0), COALESCE(sum(col), 0),
           count(*) FILTER (WHERE st = 1)::integer, COALESCE(sum(rev) FILTER (WHERE st = 1), 0), COALESCE(sum(col) FILTER (WHERE st = 1), 0),
           count(*) FILTER (WHERE st = 2)::integer, COALESCE(sum(rev) FILTER (WHERE st = 2), 0), COALESCE(sum(col) FILTER (WHERE st = 2), 0),
           count(*) FILTER (WHERE st = 3)::integer, COALESCE(sum(rev) FILTER (WHERE st = 3), 0), COALESCE(sum(col) FILTER (WHERE st = 3), 0),
           count(*) FILTER (WHERE st = 4)::integer, COALESCE(sum(rev) FILTER (WHERE st = 4), 0), COALESCE(sum(col) FILTER (WHERE st = 4), 0),
           count(*) FILTER (WHERE st = 5)::integer, COALESCE(sum(rev) FILTER (WHERE st = 5), 0), COALESCE(sum(col) FILTER (WHERE st = 5), 0),
           count(*) FILTER (WHERE st = 6)::integer, COALESCE(sum(rev) FILTER (WHERE st = 6), 0), COALESCE(sum(col) FILTER (WHERE st = 6), 0),
           count(*) FILTER (WHERE st = 7)::integer, COALESCE(sum(rev) FILTER (WHERE st = 7), 0), COALESCE(sum(col) FILTER (WHERE st = 7), 0),
           count(*) FILTER (WHERE st = 8)::integer, COALESCE(sum(rev) FILTER (WHERE st = 8), 0), COALESCE(sum(col) FILTER (WHERE st = 8), 0)
      FROM o JOIN "AspNetUsers" u ON u."Id" = o.sale_id
     GROUP BY u."Id", u."FullName", u."UserName", u."PhoneNumber"
     ORDER BY sum(rev) DESC, u."Id";
$$;

-- Revenue per collection day: the day the paying side's fee was collected (the source fee's
-- OrderFin.SourceFeeCollectedTime, or the dest fee's DestFeeCollectedTime when the receiver pays,
-- PayFeeType 2, 15, 16, 17), or the order's creation day while nothing was collected, between StartDate
-- and EndDate, narrowed to SaleId; cancelled orders (OrderOps.Status 8, 56) are left out. Revenue is
-- OrderFin.TotalFee. By the stage of the paying side's fee (OrderFeeStage; transfer PayFeeType 3 and
-- deduct-COD 5 read their own stage): Unpaid below HeldByDriver (4) or Canceled (25),
-- WaitingConfirmation while held (4, 5, 6), Paid once handed in (above Collected). RecognizedRevenue is
-- the revenue of the delivered orders (Status 7, 9, 17, 21, 23, 53, 60).
-- Parameters whose names are also column names are read as sp_...."Name".
DROP FUNCTION IF EXISTS sp_GetOrderRevenueStatisticsByCollectionDate_Optimized(timestamptz, timestamptz, integer);
CREATE FUNCTION sp_GetOrderRevenueStatisticsByCollectionDate_Optimized("StartDate" timestamptz, "EndDate" timestamptz,
                                                                       "SaleId" integer DEFAULT NULL)
RETURNS TABLE("CollectionDate" date, "TotalOrders" integer, "TotalRevenue" numeric,
              "UnpaidOrders" integer, "UnpaidRevenue" numeric,
              "WaitingConfirmationOrders" integer, "WaitingConfirmationRevenue" numeric,
              "PaidOrders" integer, "PaidRevenue" numeric, "RecognizedRevenue" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT COALESCE(CASE WHEN f."PayFeeType" IN (2,15,16,17) THEN f."DestFeeCollectedTime"
                             WHEN f."PayFeeType" IN (3,5) THEN NULL
                             ELSE f."SourceFeeCollectedTime" END, o."CreatedTime") AS collected,
               COALESCE(f."TotalFee", 0) AS rev,
               CASE WHEN stage IN (4,5,6) THEN 2 WHEN stage > 6 AND stage <> 25 THEN 3 ELSE 1 END AS paid,
               COALESCE(op."Status", 0) IN (7,9,17,21,23,53,60) AS delivered
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(CASE WHEN f."PayFeeType" IN (2,15,16,17) THEN f."DestFeeStage"
                                                   WHEN f."PayFeeType" = 3 THEN f."TransferFeeStage"
                                                   WHEN f."PayFeeType" = 5 THEN f."DeductCodFeeStage"
                                                   ELSE f."SourceFeeStage" END, 0) AS stage) x
         WHERE NOT o."IsDeleted" AND COALESCE(op."Status", 0) NOT IN (8,56)
           AND (sp_GetOrderRevenueStatisticsByCollectionDate_Optimized."SaleId" IS NULL
                OR o."SaleId" = sp_GetOrderRevenueStatisticsByCollectionDate_Optimized."SaleId")
    )
    SELECT collected::date, count(*)::integer, COALESCE(sum(rev), 0),
           count(*) FILTER (WHERE paid = 1)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 1), 0),
           count(*) FILTER (WHERE paid = 2)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 2), 0),
           count(*) FILTER (WHERE paid = 3)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 3), 0),
           COALESCE(sum(rev) FILTER (WHERE delivered), 0)
      FROM o
     WHERE ("StartDate" IS NULL OR collected >= "StartDate") AND ("EndDate" IS NULL OR collected <= "EndDate")
     GROUP BY collected::date ORDER BY collected::date;
$$;

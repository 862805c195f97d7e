-- Revenue per sale (Order.SaleId) by collection day, the day and the payment states as in
-- sp_GetOrderRevenueStatisticsByCollectionDate_Optimized, between StartDate and EndDate (a day at
-- midnight as EndDate takes the whole day), narrowed to SaleIds (CSV, null = every sale) and SaleId.
-- The KPI actuals of a sale (revenue, order count) read it with SaleId.
-- Parameters whose names are also column names are read as sp_...."Name".
DROP FUNCTION IF EXISTS sp_GetOrderRevenueStatisticsBySale_Optimized(timestamptz, timestamptz, text, integer);
CREATE FUNCTION sp_GetOrderRevenueStatisticsBySale_Optimized("StartDate" timestamptz, "EndDate" timestamptz,
                                                             "SaleIds" text DEFAULT NULL, "SaleId" integer DEFAULT NULL)
RETURNS TABLE("SaleId" integer, "SaleName" text, "SaleUserName" text, "TotalOrders" integer, "TotalRevenue" numeric,
              "UnpaidOrders" integer, "UnpaidRevenue" numeric,
              "WaitingConfirmationOrders" integer, "WaitingConfirmationRevenue" numeric,
              "PaidOrders" integer, "PaidRevenue" numeric, "RecognizedRevenue" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."SaleId" AS sale_id,
               COALESCE(CASE WHEN f."PayFeeType" IN (2,15,16,17) THEN f."DestFeeCollectedTime"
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
           AND ("SaleIds" IS NULL OR o."SaleId" = ANY (string_to_array("SaleIds", ',')::integer[]))
           AND (sp_GetOrderRevenueStatisticsBySale_Optimized."SaleId" IS NULL
                OR o."SaleId" = sp_GetOrderRevenueStatisticsBySale_Optimized."SaleId")
    )
    SELECT o.sale_id, COALESCE(NULLIF(u."FullName", ''), u."UserName", '')::text, COALESCE(u."UserName", '')::text,
           count(*)::integer, COALESCE(sum(rev), 0),
           count(*) FILTER (WHERE paid = 1)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 1), 0),
           count(*) FILTER (WHERE paid = 2)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 2), 0),
           count(*) FILTER (WHERE paid = 3)::integer, COALESCE(sum(rev) FILTER (WHERE paid = 3), 0),
           COALESCE(sum(rev) FILTER (WHERE delivered), 0)
      FROM o LEFT JOIN "AspNetUsers" u ON u."Id" = o.sale_id
     WHERE ("StartDate" IS NULL OR collected >= "StartDate")
       AND ("EndDate" IS NULL OR collected < CASE WHEN "EndDate" = date_trunc('day', "EndDate") THEN "EndDate" + interval '1 day' ELSE "EndDate" + interval '1 second' END)
     GROUP BY o.sale_id, u."FullName", u."UserName"
     ORDER BY sum(rev) DESC, o.sale_id;
$$;

-- Debt per sale (Order.SaleId) for the orders created from StartDate to EndDate (whole days; both
-- null = every order), narrowed to SaleId, or else to SaleIds (CSV); cancelled orders (OrderOps.Status
-- 8, 56) are left out. Revenue is OrderFin.TotalFee. An order is collected once the paying side's fee
-- (the dest fee when the receiver pays, PayFeeType 2, 15, 16, 17; the transfer fee for 3; the
-- deduct-COD fee for 5; else the source fee) has reached HeldByDriver (4) or beyond, short of Canceled
-- (25); the debt is the revenue not collected. CollectionRate = collected / revenue in percent.
-- Parameters whose names are also column names are read as sp_...."Name".
DROP FUNCTION IF EXISTS sp_GetSaleDebtReport(timestamptz, timestamptz, integer, text);
CREATE FUNCTION sp_GetSaleDebtReport("StartDate" timestamptz DEFAULT NULL, "EndDate" timestamptz DEFAULT NULL,
                                     "SaleId" integer DEFAULT NULL, "SaleIds" text DEFAULT NULL)
RETURNS TABLE("SaleId" integer, "SaleName" text, "SalePhoneNumber" text, "TotalOrders" integer,
              "TotalRevenue" numeric, "TotalCollected" numeric, "TotalDebt" numeric,
              "UncollectedOrders" integer, "CollectedOrders" integer, "CollectionRate" numeric, "LastUpdated" timestamptz)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."SaleId" AS sale_id, COALESCE(f."TotalFee", 0) AS rev,
               stage >= 4 AND stage <> 25 AS collected,
               GREATEST(o."CreatedTime", o."UpdatedTime", f."UpdatedTime") AS touched
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(CASE WHEN f."PayFeeType" IN (2,15,16,17) THEN f."DestFeeStage"
                                                   WHEN f."PayFeeType" = 3 THEN f."TransferFeeStage"
                                                   WHEN f."PayFeeType" = 5 THEN f."DeductCodFeeStage"
                                                   ELSE f."SourceFeeStage" END, 0) AS stage) x
         WHERE NOT o."IsDeleted" AND COALESCE(op."Status", 0) NOT IN (8,56)
           AND ("StartDate" IS NULL OR o."CreatedTime" >= date_trunc('day', "StartDate"))
           AND ("EndDate" IS NULL OR o."CreatedTime" < date_trunc('day', "EndDate") + interval '1 day')
           AND CASE WHEN sp_GetSaleDebtReport."SaleId" IS NOT NULL THEN o."SaleId" = sp_GetSaleDebtReport."SaleId"
                    WHEN "SaleIds" IS NOT NULL THEN o."SaleId" = ANY (string_to_array("SaleIds", ',')::integer[])
                    ELSE true END
    )
    SELECT u."Id", COALESCE(NULLIF(u."FullName", ''), u."UserName", '')::text, COALESCE(u."PhoneNumber", '')::text,
           count(*)::integer, COALESCE(sum(rev), 0), COALESCE(sum(rev) FILTER (WHERE collected), 0),
           COALESCE(sum(rev) FILTER (WHERE NOT collected), 0),
           count(*) FILTER (WHERE NOT collected)::integer, count(*) FILTER (WHERE collected)::integer,
           CASE WHEN COALESCE(sum(rev), 0) = 0 THEN 0
                ELSE round(COALESCE(sum(rev) FILTER (WHERE collected), 0) * 100 / sum(rev), 2) END,
           COALESCE(max(touched), now())
      FROM o JOIN "AspNetUsers" u ON u."Id" = o.sale_id
     GROUP BY u."Id", u."FullName", u."UserName", u."PhoneNumber"
     ORDER BY COALESCE(sum(rev) FILTER (WHERE NOT collected), 0) DESC, u."Id";
$$;

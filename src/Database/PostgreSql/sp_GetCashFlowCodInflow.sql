-- COD handed in by the shippers, by period, for the cash flow report: each live order with a COD
-- (OrderFins.CollectAmount > 0) counts its COD when it was collected (CodCollectedTime) within
-- StartDate..EndDate. PeriodKey is the day (yyyy-MM-dd) or, when IsWeekly is 1, the ISO week (yyyy-Www).
DROP FUNCTION IF EXISTS sp_GetCashFlowCodInflow(timestamptz, timestamptz, integer);
CREATE FUNCTION sp_GetCashFlowCodInflow("StartDate" timestamptz, "EndDate" timestamptz, "IsWeekly" integer DEFAULT 0)
RETURNS TABLE("PeriodKey" text, "TotalAmount" numeric, "OrderCount" integer)
LANGUAGE sql STABLE AS $$
    SELECT CASE WHEN COALESCE($3, 0) = 1 THEN to_char(f."CodCollectedTime", 'IYYY-"W"IW') ELSE to_char(f."CodCollectedTime", 'YYYY-MM-DD') END,
           sum(f."CollectAmount"), count(*)::integer
      FROM "Orders" o JOIN "OrderFins" f ON f."Id" = o."Id"
     WHERE NOT o."IsDeleted" AND f."CollectAmount" > 0 AND f."CodCollectedTime" BETWEEN $1 AND $2
     GROUP BY 1
     ORDER BY 1
$$;

-- Shipping fees collected, by period, for the cash flow report: each fee counts when it was
-- collected, within StartDate..EndDate: the pickup fee (SourceFee > 0) at OrderFins.SourceFeeCollectedTime
-- for SourceFeeCollectedAmount (else SourceFee), the delivery fee (DestFee > 0) at DestFeeCollectedTime,
-- and, as the fee detail takes it, the total fee (Fee + PickupSubFee + DeliverySubFee + CodFee +
-- InsuranceFee + ReturnFee - Discount, when > 0) of an order paid as PayFeeType 7 or 8 and not
-- cancelled (OrderOps.Status 8) at OrderTimeTracks.HeadTransferFeeTime. PeriodKey is the day
-- (yyyy-MM-dd) or, when IsWeekly is 1, the ISO week (yyyy-Www); OrderCount counts orders once a period.
DROP FUNCTION IF EXISTS sp_GetCashFlowFeeInflow(timestamptz, timestamptz, integer);
CREATE FUNCTION sp_GetCashFlowFeeInflow("StartDate" timestamptz, "EndDate" timestamptz, "IsWeekly" integer DEFAULT 0)
RETURNS TABLE("PeriodKey" text, "TotalFee" numeric, "OrderCount" integer)
LANGUAGE sql STABLE AS $$
    WITH fees AS (
        SELECT o."Id" AS order_id, f."SourceFeeCollectedTime" AS at, COALESCE(f."SourceFeeCollectedAmount", f."SourceFee") AS amount
          FROM "Orders" o JOIN "OrderFins" f ON f."Id" = o."Id"
         WHERE NOT o."IsDeleted" AND f."SourceFee" > 0 AND f."SourceFeeCollectedTime" BETWEEN $1 AND $2
        UNION ALL
        SELECT o."Id", f."DestFeeCollectedTime", f."DestFee"
          FROM "Orders" o JOIN "OrderFins" f ON f."Id" = o."Id"
         WHERE NOT o."IsDeleted" AND f."DestFee" > 0 AND f."DestFeeCollectedTime" BETWEEN $1 AND $2
        UNION ALL
        SELECT o."Id", t."HeadTransferFeeTime", x.total
          FROM "Orders" o JOIN "OrderFins" f ON f."Id" = o."Id" JOIN "OrderTimeTracks" t ON t."Id" = o."Id"
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
         CROSS JOIN LATERAL (SELECT f."Fee" + f."PickupSubFee" + f."DeliverySubFee" + f."CodFee" + f."InsuranceFee" + f."ReturnFee" - f."Discount" AS total) x
         WHERE NOT o."IsDeleted" AND f."PayFeeType" IN (7, 8) AND op."Status" IS DISTINCT FROM 8
           AND x.total > 0 AND t."HeadTransferFeeTime" BETWEEN $1 AND $2
    )
    SELECT CASE WHEN COALESCE($3, 0) = 1 THEN to_char(at, 'IYYY-"W"IW') ELSE to_char(at, 'YYYY-MM-DD') END AS period,
           sum(amount), count(DISTINCT order_id)::integer
      FROM fees
     GROUP BY 1
     ORDER BY 1
$$;

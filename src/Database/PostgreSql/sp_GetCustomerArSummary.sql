-- The customers' receivables (công nợ phải thu) in one row: every live order whose fee is owed as
-- debt (OrderFins.TransferFeeStage = 3 Debt, the state a transfer payment bill settles), not
-- cancelled (OrderOps.Status 8). An order owes its TransferFee, else its TotalFee. By status group
-- (StatusGroup 1..3 narrows to one): 1 Chờ phân công (not yet picked up: 0,1,2,3,4,16,18,19,22,42,48,52),
-- 3 Đã phát (delivered: 7,9,17,21,23,53,60), 2 Đang phân công (the rest). SaleId narrows to the
-- customers that sale manages (Customers.ManagerId).
DROP FUNCTION IF EXISTS sp_GetCustomerArSummary(integer, integer);
CREATE FUNCTION sp_GetCustomerArSummary("SaleId" integer DEFAULT NULL, "StatusGroup" integer DEFAULT NULL)
RETURNS TABLE("TotalCustomerDebt" numeric, "TotalDebtOrderCount" integer, "TotalDebtCustomerCount" integer,
              "PendingDebt" numeric, "PendingCount" integer, "InProgressDebt" numeric, "InProgressCount" integer,
              "DeliveredDebt" numeric, "DeliveredCount" integer)
LANGUAGE sql STABLE AS $$
    WITH p AS (SELECT $1 AS sale_id, $2 AS status_group),
    d AS (
        SELECT o."CustomerId" AS customer_id,
               CASE WHEN f."TransferFee" > 0 THEN f."TransferFee" ELSE f."TotalFee" END AS debt,
               CASE WHEN COALESCE(op."Status", 0) IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN op."Status" IN (7,9,17,21,23,53,60) THEN 3 ELSE 2 END AS grp
          FROM "Orders" o
          JOIN "OrderFins" f ON f."Id" = o."Id"
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          JOIN "Customers" c ON c."Id" = o."CustomerId"
          CROSS JOIN p
         WHERE NOT o."IsDeleted" AND f."TransferFeeStage" = 3 AND COALESCE(op."Status", 0) <> 8
           AND (p.sale_id IS NULL OR c."ManagerId" = p.sale_id)
    )
    SELECT COALESCE(sum(debt), 0), count(*)::integer, count(DISTINCT customer_id)::integer,
           COALESCE(sum(debt) FILTER (WHERE grp = 1), 0), (count(*) FILTER (WHERE grp = 1))::integer,
           COALESCE(sum(debt) FILTER (WHERE grp = 2), 0), (count(*) FILTER (WHERE grp = 2))::integer,
           COALESCE(sum(debt) FILTER (WHERE grp = 3), 0), (count(*) FILTER (WHERE grp = 3))::integer
      FROM d CROSS JOIN p
     WHERE p.status_group IS NULL OR d.grp = p.status_group
$$;

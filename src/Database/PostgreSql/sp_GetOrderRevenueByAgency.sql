-- Order revenue by agency (the order's sale agency, Order.SaleAgencyId) for orders created in the
-- period. Revenue is OrderFin.TotalFee (the fee with VAT, seven parts). Status groups
-- (OrderStatusGroup): New = not yet picked up (0,1,2,3,4,16,18,19,22,42,48,52), Done = delivered or
-- closed (7,9,11,17,21,23,28,53,60), Cancelled = 8 and 56, InProgress = the rest. Called with the
-- agency scope as CSV; one row per agency that has orders.
DROP FUNCTION IF EXISTS sp_GetOrderRevenueByAgency(timestamptz, timestamptz, text);
CREATE FUNCTION sp_GetOrderRevenueByAgency("FromDate" timestamptz, "ToDate" timestamptz, "AgencyIds" text)
RETURNS TABLE("AgencyId" integer, "AgencyCode" text, "AgencyName" text,
              "NewCount" integer, "NewRevenue" numeric, "InProgressCount" integer, "InProgressRevenue" numeric,
              "DoneCount" integer, "DoneRevenue" numeric, "CancelledCount" integer, "CancelledRevenue" numeric,
              "TotalCount" integer, "TotalRevenue" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."SaleAgencyId" AS agency_id, COALESCE(f."TotalFee", 0) AS revenue,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (7,9,11,17,21,23,28,53,60) THEN 3
                    WHEN s IN (8,56) THEN 4
                    ELSE 2 END AS grp
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) st
         WHERE NOT o."IsDeleted"
           AND o."CreatedTime" >= "FromDate" AND o."CreatedTime" < "ToDate" + interval '1 second'
           AND o."SaleAgencyId" = ANY (string_to_array(COALESCE("AgencyIds", ''), ',')::integer[])
    )
    SELECT a."Id", a."Code"::text, a."Name"::text,
           count(*) FILTER (WHERE grp = 1)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 1), 0),
           count(*) FILTER (WHERE grp = 2)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 2), 0),
           count(*) FILTER (WHERE grp = 3)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 3), 0),
           count(*) FILTER (WHERE grp = 4)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 4), 0),
           count(*)::integer, COALESCE(sum(revenue), 0)
      FROM o JOIN "Agency" a ON a."Id" = o.agency_id
     GROUP BY a."Id", a."Code", a."Name"
     ORDER BY sum(revenue) DESC, a."Name";
$$;

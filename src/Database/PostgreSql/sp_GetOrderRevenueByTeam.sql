-- Order revenue by team: the orders created in the period are grouped by the manager of their sale
-- (UserPreferences.ManagerId above 0, the first preference row of the sale; 0 = the sale has no
-- manager), and the orders without a sale (Order.SaleId 0 or no such user) form the group -1.
-- SaleIds is the sale scope (CSV); orders without a sale count only when IncludeUnassigned;
-- ManagerIds (CSV, null = every group) keeps the named groups. Revenue and status groups as in
-- sp_GetOrderRevenueByAgency. MemberCount is the number of sales with orders in the group.
DROP FUNCTION IF EXISTS sp_GetOrderRevenueByTeam(timestamptz, timestamptz, text, text, boolean);
CREATE FUNCTION sp_GetOrderRevenueByTeam("FromDate" timestamptz, "ToDate" timestamptz, "SaleIds" text,
                                         "ManagerIds" text DEFAULT NULL, "IncludeUnassigned" boolean DEFAULT false)
RETURNS TABLE("ManagerId" integer, "ManagerName" text, "MemberCount" integer,
              "NewCount" integer, "NewRevenue" numeric, "InProgressCount" integer, "InProgressRevenue" numeric,
              "DoneCount" integer, "DoneRevenue" numeric, "CancelledCount" integer, "CancelledRevenue" numeric,
              "TotalCount" integer, "TotalRevenue" numeric)
LANGUAGE sql STABLE AS $$
    WITH managers AS (
        SELECT DISTINCT ON (p."UserId") p."UserId" AS user_id, p."ManagerId" AS manager_id
          FROM "UserPreferences" p
         WHERE p."ManagerId" > 0
         ORDER BY p."UserId", p."Id"
    ), o AS (
        SELECT CASE WHEN u."Id" IS NULL THEN NULL ELSE o."SaleId" END AS sale_id,
               CASE WHEN u."Id" IS NULL THEN -1 ELSE COALESCE(m.manager_id, 0) END AS team,
               COALESCE(f."TotalFee", 0) AS revenue,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (7,9,11,17,21,23,28,53,60) THEN 3
                    WHEN s IN (8,56) THEN 4
                    ELSE 2 END AS grp
          FROM "Orders" o
          LEFT JOIN "AspNetUsers" u ON u."Id" = o."SaleId"
          LEFT JOIN managers m ON m.user_id = o."SaleId"
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) st
         WHERE NOT o."IsDeleted"
           AND o."CreatedTime" >= "FromDate" AND o."CreatedTime" < "ToDate" + interval '1 second'
           AND (o."SaleId" = ANY (string_to_array(COALESCE("SaleIds", ''), ',')::integer[])
                OR (u."Id" IS NULL AND COALESCE("IncludeUnassigned", false)))
    )
    SELECT o.team,
           CASE WHEN o.team = -1 THEN 'Đơn không có sale'
                WHEN o.team = 0 THEN 'Chưa có quản lý'
                ELSE COALESCE(NULLIF(mu."FullName", ''), mu."UserName", '#' || o.team) END::text,
           count(DISTINCT o.sale_id)::integer,
           count(*) FILTER (WHERE grp = 1)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 1), 0),
           count(*) FILTER (WHERE grp = 2)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 2), 0),
           count(*) FILTER (WHERE grp = 3)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 3), 0),
           count(*) FILTER (WHERE grp = 4)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 4), 0),
           count(*)::integer, COALESCE(sum(revenue), 0)
      FROM o LEFT JOIN "AspNetUsers" mu ON mu."Id" = o.team
     WHERE "ManagerIds" IS NULL OR o.team = ANY (string_to_array("ManagerIds", ',')::integer[])
     GROUP BY o.team, mu."FullName", mu."UserName"
     ORDER BY o.team <= 0, sum(revenue) DESC;
$$;

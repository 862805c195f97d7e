-- The orders behind one cell of the order revenue reports, a page at a time (PageIndex from 1),
-- newest first, with the whole count repeated on every row (TotalItem). Dimension 1: Key is the
-- sale agency (within AgencyIds); 2: Key is the team as sp_GetOrderRevenueByTeam groups it (within
-- SaleIds, -1 = orders without a sale when IncludeUnassigned); 3: Key is the ward of the AddressType
-- address (its covering agency within AgencyIds, or none when IncludeUnassigned). StatusGroup 0 = all,
-- 1..4 = New, InProgress, Done, Cancelled (each row carries its group the same way).
DROP FUNCTION IF EXISTS sp_GetOrderRevenueDetail(timestamptz, timestamptz, integer, integer, integer, integer, integer, text, text, integer, boolean);
CREATE FUNCTION sp_GetOrderRevenueDetail("FromDate" timestamptz, "ToDate" timestamptz, "Dimension" integer, "Key" integer,
                                         "StatusGroup" integer DEFAULT 0, "PageIndex" integer DEFAULT 1, "PageSize" integer DEFAULT 20,
                                         "AgencyIds" text DEFAULT NULL, "SaleIds" text DEFAULT NULL,
                                         "AddressType" integer DEFAULT 1, "IncludeUnassigned" boolean DEFAULT false)
RETURNS TABLE("OrderId" integer, "OrderCode" text, "CreatedTime" timestamptz, "Status" integer, "StatusGroup" integer,
              "Revenue" numeric, "CustomerName" text, "SaleName" text, "AgencyName" text, "TotalItem" integer)
LANGUAGE sql STABLE AS $$
    WITH managers AS (
        SELECT DISTINCT ON (p."UserId") p."UserId" AS user_id, p."ManagerId" AS manager_id
          FROM "UserPreferences" p
         WHERE p."ManagerId" > 0
         ORDER BY p."UserId", p."Id"
    ), addr AS (
        SELECT DISTINCT ON (a."OrderId") a."OrderId" AS order_id, a."WardId" AS ward_id
          FROM "OrderAddresses" a
         WHERE a."AddressType" = COALESCE(sp_GetOrderRevenueDetail."AddressType", 1) AND NOT a."IsDeleted"
         ORDER BY a."OrderId", a."Id"
    ), o AS (
        SELECT o."Id" AS order_id, o."Code" AS code, o."CreatedTime" AS created, o."CustomerId" AS customer_id,
               o."SaleId" AS sale_id, o."SaleAgencyId" AS agency_id, op."Status" AS status,
               COALESCE(f."TotalFee", 0) AS revenue,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (7,9,11,17,21,23,28,53,60) THEN 3
                    WHEN s IN (8,56) THEN 4
                    ELSE 2 END AS grp,
               su."FullName" AS sale_name, su."UserName" AS sale_user
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          LEFT JOIN "AspNetUsers" su ON su."Id" = o."SaleId"
          LEFT JOIN managers m ON m.user_id = o."SaleId"
          LEFT JOIN addr ON addr.order_id = o."Id"
          LEFT JOIN "Location" w ON w."Id" = addr.ward_id
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) st
         WHERE NOT o."IsDeleted"
           AND o."CreatedTime" >= "FromDate" AND o."CreatedTime" < "ToDate" + interval '1 second'
           AND CASE "Dimension"
                 WHEN 1 THEN o."SaleAgencyId" = "Key"
                        AND o."SaleAgencyId" = ANY (string_to_array(COALESCE("AgencyIds", ''), ',')::integer[])
                 WHEN 2 THEN (CASE WHEN su."Id" IS NULL THEN -1 ELSE COALESCE(m.manager_id, 0) END) = "Key"
                        AND (o."SaleId" = ANY (string_to_array(COALESCE("SaleIds", ''), ',')::integer[])
                             OR (su."Id" IS NULL AND COALESCE("IncludeUnassigned", false)))
                 ELSE addr.order_id IS NOT NULL AND addr.ward_id = "Key"
                        AND (NULLIF(w."AgencyId", 0) = ANY (string_to_array(COALESCE("AgencyIds", ''), ',')::integer[])
                             OR (NULLIF(w."AgencyId", 0) IS NULL AND COALESCE("IncludeUnassigned", false)))
               END
    ), picked AS (
        SELECT * FROM o WHERE COALESCE("StatusGroup", 0) = 0 OR grp = "StatusGroup"
    )
    SELECT p.order_id, p.code::text, p.created, p.status, p.grp, p.revenue,
           c."FullName"::text, COALESCE(NULLIF(p.sale_name, ''), p.sale_user)::text, ag."Name"::text,
           (count(*) OVER ())::integer
      FROM picked p
      LEFT JOIN "Customers" c ON c."Id" = p.customer_id
      LEFT JOIN "Agency" ag ON ag."Id" = p.agency_id
     ORDER BY p.created DESC, p.order_id DESC
     OFFSET (GREATEST(COALESCE("PageIndex", 1), 1) - 1) * GREATEST(COALESCE("PageSize", 20), 1)
     LIMIT GREATEST(COALESCE("PageSize", 20), 1);
$$;

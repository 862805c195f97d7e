-- The order backlog by agency and status group, one row an agency and group that has orders.
-- The backlog is every order still open (OrderOps.Status not delivered or closed
-- 7,9,11,17,21,23,28,53,60, cancelled 8,56, nor destroyed 39,49,50,51), by status group (StatusOrder):
-- 1 Chờ lấy hàng (0,1,2,3,4,16,18,19,22,42,48,52), 2 Đang lấy hàng (5), 3 Lấy hàng thất bại (12,45),
-- 4 Trong kho (25,29,35,37,43), 5 Đang trung chuyển (20,30,34,36), 6 Đang giao hàng (6,24),
-- 7 Giao thất bại (13), 8 Đang hoàn (10,14,15,31,38,40,44,46), 9 Khác (the rest), and by the days
-- since its last change (OrderOps.UpdatedTime, else the order's): D0..D7, D7Plus beyond. Its agency is
-- the one holding it (OrderOps.AgencyId), within AgencyIds (CSV, null = all); SourceCityIds and
-- DestCityIds (CSV) narrow to the cities of the pickup and delivery addresses. Fee is OrderFin.TotalFee.
DROP FUNCTION IF EXISTS sp_GetOrderBacklogSummaryByAgency(text, text, text);
CREATE FUNCTION sp_GetOrderBacklogSummaryByAgency("AgencyIds" text DEFAULT NULL, "SourceCityIds" text DEFAULT NULL, "DestCityIds" text DEFAULT NULL)
RETURNS TABLE("AgencyId" integer, "AgencyName" text, "StatusOrder" integer, "StatusGroup" text,
              "D0" integer, "D1" integer, "D2" integer, "D3" integer, "D4" integer, "D5" integer, "D6" integer, "D7" integer,
              "D7Plus" integer, "Total" integer, "FeeD0" numeric, "FeeD1" numeric, "FeeD2" numeric, "FeeD3" numeric,
              "FeeD4" numeric, "FeeD5" numeric, "FeeD6" numeric, "FeeD7" numeric, "FeeD7Plus" numeric, "FeeTotal" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."Id" AS order_id, o."Code" AS code, COALESCE(op."AgencyId", 0) AS agency_id,
               op."Status" AS status, op."PhysicalStatus" AS physical, op."StatusContent" AS content,
               COALESCE(op."UpdatedTime", o."UpdatedTime", o."CreatedTime") AS updated,
               GREATEST(current_date - COALESCE(op."UpdatedTime", o."UpdatedTime", o."CreatedTime")::date, 0) AS age,
               COALESCE(f."TotalFee", 0) AS fee,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s = 5 THEN 2
                    WHEN s IN (12,45) THEN 3
                    WHEN s IN (25,29,35,37,43) THEN 4
                    WHEN s IN (20,30,34,36) THEN 5
                    WHEN s IN (6,24) THEN 6
                    WHEN s = 13 THEN 7
                    WHEN s IN (10,14,15,31,38,40,44,46) THEN 8
                    ELSE 9 END AS status_order
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) x
         WHERE NOT o."IsDeleted"
           AND s NOT IN (7,9,11,17,21,23,28,53,60,8,56,39,49,50,51)
           AND ("AgencyIds" IS NULL OR COALESCE(op."AgencyId", 0) = ANY (string_to_array("AgencyIds", ',')::integer[]))
           AND ("SourceCityIds" IS NULL OR EXISTS (SELECT 1 FROM "OrderAddresses" a WHERE a."OrderId" = o."Id" AND a."AddressType" = 1
                    AND NOT a."IsDeleted" AND a."CityId" = ANY (string_to_array("SourceCityIds", ',')::integer[])))
           AND ("DestCityIds" IS NULL OR EXISTS (SELECT 1 FROM "OrderAddresses" a WHERE a."OrderId" = o."Id" AND a."AddressType" = 2
                    AND NOT a."IsDeleted" AND a."CityId" = ANY (string_to_array("DestCityIds", ',')::integer[])))
    )
    SELECT o.agency_id, COALESCE(ag."Name", '')::text, status_order, (CASE status_order WHEN 1 THEN 'Chờ lấy hàng' WHEN 2 THEN 'Đang lấy hàng' WHEN 3 THEN 'Lấy hàng thất bại'
                 WHEN 4 THEN 'Trong kho' WHEN 5 THEN 'Đang trung chuyển' WHEN 6 THEN 'Đang giao hàng'
                 WHEN 7 THEN 'Giao thất bại' WHEN 8 THEN 'Đang hoàn' ELSE 'Khác' END)::text,
           count(*) FILTER (WHERE age = 0)::integer,
           count(*) FILTER (WHERE age = 1)::integer,
           count(*) FILTER (WHERE age = 2)::integer,
           count(*) FILTER (WHERE age = 3)::integer,
           count(*) FILTER (WHERE age = 4)::integer,
           count(*) FILTER (WHERE age = 5)::integer,
           count(*) FILTER (WHERE age = 6)::integer,
           count(*) FILTER (WHERE age = 7)::integer,
           count(*) FILTER (WHERE age > 7)::integer,
           count(*)::integer,
           COALESCE(sum(fee) FILTER (WHERE age = 0), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 1), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 2), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 3), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 4), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 5), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 6), 0),
           COALESCE(sum(fee) FILTER (WHERE age = 7), 0),
           COALESCE(sum(fee) FILTER (WHERE age > 7), 0),
           COALESCE(sum(fee), 0)
      FROM o LEFT JOIN "Agency" ag ON ag."Id" = o.agency_id
     GROUP BY o.agency_id, ag."Name", status_order ORDER BY ag."Name", status_order;
$$;

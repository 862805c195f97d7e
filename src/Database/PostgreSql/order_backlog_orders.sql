-- The open orders the backlog reports read (sp_GetOrderBacklogSummary, ...ByAgency, ...Detail).
-- The backlog is every order still open (OrderOps.Status not delivered or closed
-- 7,9,11,17,21,23,28,53,60, cancelled 8,56, nor destroyed 39,49,50,51), by status group (StatusOrder):
-- 1 Chờ lấy hàng (0,1,2,3,4,16,18,19,22,42,48,52), 2 Đang lấy hàng (5), 3 Lấy hàng thất bại (12,45),
-- 4 Trong kho (25,29,35,37,43), 5 Đang trung chuyển (20,30,34,36), 6 Đang giao hàng (6,24),
-- 7 Giao thất bại (13), 8 Đang hoàn (10,14,15,31,38,40,44,46), 9 Khác (the rest), and by the days
-- since its last change (OrderOps.UpdatedTime, else the order's): D0..D7, D7Plus beyond. Its agency is
-- the one holding it (OrderOps.AgencyId), within AgencyIds (CSV, null = all); SourceCityIds and
-- DestCityIds (CSV) narrow to the cities of the pickup and delivery addresses. Fee is OrderFin.TotalFee.
DROP FUNCTION IF EXISTS order_backlog_orders(text, text, text);
CREATE FUNCTION order_backlog_orders("AgencyIds" text, "SourceCityIds" text, "DestCityIds" text)
RETURNS TABLE(order_id integer, code text, agency_id integer, status integer, physical integer, content text,
              updated timestamptz, age integer, fee numeric, status_order integer)
LANGUAGE sql STABLE AS $$
        SELECT o."Id" AS order_id, o."Code"::text AS code, COALESCE(op."AgencyId", 0) AS agency_id,
               op."Status" AS status, op."PhysicalStatus" AS physical, op."StatusContent"::text AS content,
               COALESCE(op."UpdatedTime", o."UpdatedTime", o."CreatedTime")::timestamptz AS updated,
               GREATEST(current_date - COALESCE(op."UpdatedTime", o."UpdatedTime", o."CreatedTime")::date, 0) AS age,
               COALESCE(f."TotalFee", 0)::numeric AS fee,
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
;
$$;

-- The order backlog by agency and status group, one row an agency and group that has orders.
-- The backlog's orders and status groups: order_backlog_orders.sql.
DROP FUNCTION IF EXISTS sp_GetOrderBacklogSummaryByAgency(text, text, text);
CREATE FUNCTION sp_GetOrderBacklogSummaryByAgency("AgencyIds" text DEFAULT NULL, "SourceCityIds" text DEFAULT NULL, "DestCityIds" text DEFAULT NULL)
RETURNS TABLE("AgencyId" integer, "AgencyName" text, "StatusOrder" integer, "StatusGroup" text,
              "D0" integer, "D1" integer, "D2" integer, "D3" integer, "D4" integer, "D5" integer, "D6" integer, "D7" integer,
              "D7Plus" integer, "Total" integer, "FeeD0" numeric, "FeeD1" numeric, "FeeD2" numeric, "FeeD3" numeric,
              "FeeD4" numeric, "FeeD5" numeric, "FeeD6" numeric, "FeeD7" numeric, "FeeD7Plus" numeric, "FeeTotal" numeric)
LANGUAGE sql STABLE AS $$
    WITH o AS (SELECT * FROM order_backlog_orders("AgencyIds", "SourceCityIds", "DestCityIds"))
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

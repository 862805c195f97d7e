-- The backlog orders of one cell, a page at a time (PageIndex from 1), oldest change first, with the whole
-- count repeated on every row (TotalRecord). StatusOrder 0 = every group; DaysAgo 0 = every age
-- (the callers send 0 when none is chosen), 1..7 = that many days, 8 or more = D7Plus.
-- The backlog's orders and status groups: order_backlog_orders.sql.
DROP FUNCTION IF EXISTS sp_GetOrderBacklogDetail(integer, integer, text, text, text, integer, integer);
CREATE FUNCTION sp_GetOrderBacklogDetail("StatusOrder" integer DEFAULT 0, "DaysAgo" integer DEFAULT 0, "AgencyIds" text DEFAULT NULL, "SourceCityIds" text DEFAULT NULL, "DestCityIds" text DEFAULT NULL,
                                         "PageIndex" integer DEFAULT 1, "PageSize" integer DEFAULT 20)
RETURNS TABLE("OrderId" integer, "OrderCode" text, "Status" integer, "PhysicalStatus" integer, "StatusContent" text,
              "UpdatedTime" timestamptz, "DaysAgo" integer, "TotalRecord" integer)
LANGUAGE sql STABLE AS $$
    WITH o AS (SELECT * FROM order_backlog_orders("AgencyIds", "SourceCityIds", "DestCityIds"))
    SELECT order_id, code::text, COALESCE(status, 0), COALESCE(physical, 0), content::text, updated, age,
           (count(*) OVER ())::integer
      FROM o
     WHERE (COALESCE(sp_GetOrderBacklogDetail."StatusOrder", 0) = 0 OR status_order = sp_GetOrderBacklogDetail."StatusOrder")
       AND (COALESCE(sp_GetOrderBacklogDetail."DaysAgo", 0) = 0
            OR (sp_GetOrderBacklogDetail."DaysAgo" < 8 AND age = sp_GetOrderBacklogDetail."DaysAgo")
            OR (sp_GetOrderBacklogDetail."DaysAgo" >= 8 AND age > 7))
     ORDER BY updated, order_id
     OFFSET (GREATEST(COALESCE("PageIndex", 1), 1) - 1) * GREATEST(COALESCE("PageSize", 20), 1)
     LIMIT GREATEST(COALESCE("PageSize", 20), 1);
$$;

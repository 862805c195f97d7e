-- Orders per route (the city of the pickup address to the city of the delivery address) and status
-- group, created between FromDate and ToDate (null = open), narrowed to the sale SaleId and to the
-- source and destination cities (CSV). Revenue is OrderFin.TotalFee. The status groups
-- (OrderStatusGroup, StatusOrder 1..4): Mới = not yet picked up (0,1,2,3,4,16,18,19,22,42,48,52),
-- Hoàn thành = delivered or closed (7,9,11,17,21,23,28,53,60), Đã hủy = 8 and 56, Đang xử lý = the rest.
-- FromDate/ToDate repeat the period (the first and last order's time when open).
-- Parameters whose names are also column names are read as sp_...."Name".
DROP FUNCTION IF EXISTS sp_GetOrderReportByRoute(timestamptz, timestamptz, integer, text, text);
CREATE FUNCTION sp_GetOrderReportByRoute("FromDate" timestamptz DEFAULT NULL, "ToDate" timestamptz DEFAULT NULL,
                                         "SaleId" integer DEFAULT NULL, "SourceCityIds" text DEFAULT NULL,
                                         "DestCityIds" text DEFAULT NULL)
RETURNS TABLE("StatusOrder" integer, "RouteName" text, "SourceCityName" text, "DestCityName" text,
              "OrderCount" integer, "TotalRevenue" numeric, "AvgRevenue" numeric, "MinRevenue" numeric,
              "MaxRevenue" numeric, "OrderStatusName" text, "FromDate" timestamptz, "ToDate" timestamptz)
LANGUAGE sql STABLE AS $$
    WITH o AS (
        SELECT o."CreatedTime" AS created, src."CityId" AS src_city, dst."CityId" AS dst_city,
               COALESCE(f."TotalFee", 0) AS rev,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (7,9,11,17,21,23,28,53,60) THEN 3
                    WHEN s IN (8,56) THEN 4
                    ELSE 2 END AS grp
          FROM "Orders" o
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          LEFT JOIN LATERAL (SELECT a."CityId" FROM "OrderAddresses" a
                              WHERE a."OrderId" = o."Id" AND a."AddressType" = 1 AND NOT a."IsDeleted"
                              ORDER BY a."Id" LIMIT 1) src ON true
          LEFT JOIN LATERAL (SELECT a."CityId" FROM "OrderAddresses" a
                              WHERE a."OrderId" = o."Id" AND a."AddressType" = 2 AND NOT a."IsDeleted"
                              ORDER BY a."Id" LIMIT 1) dst ON true
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) x
         WHERE NOT o."IsDeleted"
           AND ("FromDate" IS NULL OR o."CreatedTime" >= "FromDate")
           AND ("ToDate" IS NULL OR o."CreatedTime" <= "ToDate")
           AND (sp_GetOrderReportByRoute."SaleId" IS NULL OR o."SaleId" = sp_GetOrderReportByRoute."SaleId")
           AND ("SourceCityIds" IS NULL OR src."CityId" = ANY (string_to_array("SourceCityIds", ',')::integer[]))
           AND ("DestCityIds" IS NULL OR dst."CityId" = ANY (string_to_array("DestCityIds", ',')::integer[]))
    ), period AS (
        SELECT COALESCE("FromDate", min(created)) AS from_date, COALESCE("ToDate", max(created)) AS to_date FROM o
    )
    SELECT o.grp,
           (COALESCE(sc."Name", '?') || ' - ' || COALESCE(dc."Name", '?'))::text,
           COALESCE(sc."Name", '')::text, COALESCE(dc."Name", '')::text,
           count(*)::integer, sum(o.rev), round(avg(o.rev), 2), min(o.rev), max(o.rev),
           (CASE o.grp WHEN 1 THEN 'Mới' WHEN 2 THEN 'Đang xử lý' WHEN 3 THEN 'Hoàn thành' ELSE 'Đã hủy' END)::text,
           p.from_date, p.to_date
      FROM o CROSS JOIN period p
      LEFT JOIN "Location" sc ON sc."Id" = o.src_city
      LEFT JOIN "Location" dc ON dc."Id" = o.dst_city
     GROUP BY o.grp, o.src_city, o.dst_city, sc."Name", dc."Name", p.from_date, p.to_date
     ORDER BY sc."Name", dc."Name", o.grp;
$$;

-- Driver productivity, one row a driver a day with any activity between @FromDate and @ToDate
-- (inclusive): the orders the driver picked up (OrderOps.PickedupById, PickupTime) and delivered
-- (DeliveredById, DeliveryDate) that day. @DriverIds is a comma-separated list of user ids; null or
-- empty means every driver. DayOfWeek is the day's Vietnamese name. The row is a type of its own,
-- as its FromDate and ToDate columns bear the parameters' names.
DROP FUNCTION IF EXISTS sp_GetDriverProductivityReportByDate(timestamptz, timestamptz, text);
DROP TYPE IF EXISTS driver_productivity_by_date_row;
CREATE TYPE driver_productivity_by_date_row AS ("DriverId" integer, "DriverUserName" text,
    "DriverFullName" text, "ActivityDate" timestamp, "DayOfWeek" text, "PickupCount" integer,
    "DeliveryCount" integer, "TotalCount" integer, "FromDate" timestamptz, "ToDate" timestamptz);
CREATE FUNCTION sp_GetDriverProductivityReportByDate("FromDate" timestamptz, "ToDate" timestamptz, "DriverIds" text)
RETURNS SETOF driver_productivity_by_date_row
LANGUAGE sql AS $$
    WITH ids AS (
        SELECT NULLIF(trim(x), '')::integer AS id FROM unnest(string_to_array(coalesce($3, ''), ',')) x
    ), acts AS (
        SELECT o."PickedupById" AS driver, o."PickupTime"::date AS day, 1 AS pickup, 0 AS delivery
          FROM "OrderOps" o
         WHERE NOT o."IsDeleted" AND o."PickedupById" IS NOT NULL AND o."PickupTime" BETWEEN $1 AND $2
        UNION ALL
        SELECT o."DeliveredById", o."DeliveryDate"::date, 0, 1
          FROM "OrderOps" o
         WHERE NOT o."IsDeleted" AND o."DeliveredById" IS NOT NULL AND o."DeliveryDate" BETWEEN $1 AND $2
    )
    SELECT a.driver, u."UserName"::text, coalesce(u."FullName", u."UserName")::text, a.day::timestamp,
           (ARRAY['Chủ nhật', 'Thứ hai', 'Thứ ba', 'Thứ tư', 'Thứ năm', 'Thứ sáu', 'Thứ bảy'])[extract(dow FROM a.day)::integer + 1],
           sum(a.pickup)::integer, sum(a.delivery)::integer, (sum(a.pickup) + sum(a.delivery))::integer, $1, $2
      FROM acts a
      JOIN "AspNetUsers" u ON u."Id" = a.driver
     WHERE NOT EXISTS (SELECT 1 FROM ids WHERE id IS NOT NULL) OR a.driver IN (SELECT id FROM ids)
     GROUP BY a.driver, u."UserName", u."FullName", a.day
     ORDER BY a.driver, a.day;
$$;

-- One row a day, driver, truck and status.
-- The refills read: fuel_refills_in_range.sql.
DROP FUNCTION IF EXISTS sp_GetFuelRefillReportByDate(timestamptz, timestamptz, text, text, text);
CREATE FUNCTION sp_GetFuelRefillReportByDate("StartDate" timestamptz, "EndDate" timestamptz, "DriverIds" text DEFAULT NULL, "TruckIds" text DEFAULT NULL, "Statuses" text DEFAULT NULL)
RETURNS TABLE("RefillDate" date, "DriverId" integer, "DriverUserName" text, "DriverFullName" text, "TruckId" integer, "TruckPlate" text, "TruckName" text, "Status" integer,
              "TotalRefillCount" integer, "TotalDistanceKm" integer, "TotalActualLiters" numeric, "TotalActualAmount" numeric,
              "AvgUnitPrice" numeric, "TotalCardAmount" numeric, "TotalCashAmount" numeric)
LANGUAGE sql STABLE AS $$
    WITH r AS (SELECT * FROM fuel_refills_in_range("StartDate", "EndDate", "DriverIds", "TruckIds", "Statuses"))
    SELECT r.day, r.driver_id, COALESCE(d."UserName", '')::text, COALESCE(NULLIF(d."FullName", ''), d."UserName", '')::text, r.truck_id, COALESCE(t."LicensePlate", '')::text, trim(concat_ws(' ', t."Brand", t."Model"))::text, r.status,
           count(*)::integer, COALESCE(sum(km), 0)::integer, COALESCE(sum(liters), 0), COALESCE(sum(amount), 0),
           CASE WHEN COALESCE(sum(liters), 0) = 0 THEN 0 ELSE round(sum(amount) / sum(liters), 2) END,
           COALESCE(sum(amount) FILTER (WHERE method = 2), 0), COALESCE(sum(amount) FILTER (WHERE method = 1), 0)
      FROM r
      LEFT JOIN "AspNetUsers" d ON d."Id" = r.driver_id
      LEFT JOIN "Trucks" t ON t."Id" = r.truck_id
     GROUP BY r.day, r.driver_id, d."UserName", d."FullName", r.truck_id, t."LicensePlate", t."Brand", t."Model", r.status
     ORDER BY r.day, d."FullName", t."LicensePlate", r.status;
$$;

-- One row a day, driver, truck and status.
-- Refills (FuelRefills) dated (RefillTime) from StartDate to EndDate (whole days), narrowed to DriverIds,
-- TruckIds and Statuses (CSV, FuelRefillStatus; null = all). Liters are ActualLiters, the amount is
-- Amount, split by PaymentMethod (2 fuel card, 1 cash); AvgUnitPrice = amount / liters.
DROP FUNCTION IF EXISTS sp_GetFuelRefillReportByDate(timestamptz, timestamptz, text, text, text);
CREATE FUNCTION sp_GetFuelRefillReportByDate("StartDate" timestamptz, "EndDate" timestamptz, "DriverIds" text DEFAULT NULL, "TruckIds" text DEFAULT NULL, "Statuses" text DEFAULT NULL)
RETURNS TABLE("RefillDate" date, "DriverId" integer, "DriverUserName" text, "DriverFullName" text, "TruckId" integer, "TruckPlate" text, "TruckName" text, "Status" integer,
              "TotalRefillCount" integer, "TotalDistanceKm" integer, "TotalActualLiters" numeric, "TotalActualAmount" numeric,
              "AvgUnitPrice" numeric, "TotalCardAmount" numeric, "TotalCashAmount" numeric)
LANGUAGE sql STABLE AS $$
    WITH r AS (
        SELECT r."RefillTime"::date AS day, r."DriverId" AS driver_id, r."TruckId" AS truck_id, r."Status" AS status,
               r."DistanceKm" AS km, r."ActualLiters" AS liters, r."Amount" AS amount, r."PaymentMethod" AS method
          FROM "FuelRefills" r
         WHERE NOT r."IsDeleted"
           AND r."RefillTime"::date BETWEEN "StartDate"::date AND "EndDate"::date
           AND ("DriverIds" IS NULL OR r."DriverId" = ANY (string_to_array("DriverIds", ',')::integer[]))
           AND ("TruckIds" IS NULL OR r."TruckId" = ANY (string_to_array("TruckIds", ',')::integer[]))
           AND ("Statuses" IS NULL OR r."Status" = ANY (string_to_array("Statuses", ',')::integer[]))
    )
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

-- The refills the fuel refill reports read (sp_GetFuelRefillReportBy...).
-- Refills (FuelRefills) dated (RefillTime) from StartDate to EndDate (whole days), narrowed to DriverIds,
-- TruckIds and Statuses (CSV, FuelRefillStatus; null = all). Liters are ActualLiters, the amount is
-- Amount, split by PaymentMethod (2 fuel card, 1 cash); AvgUnitPrice = amount / liters.
DROP FUNCTION IF EXISTS fuel_refills_in_range(timestamptz, timestamptz, text, text, text);
CREATE FUNCTION fuel_refills_in_range("StartDate" timestamptz, "EndDate" timestamptz, "DriverIds" text, "TruckIds" text, "Statuses" text)
RETURNS TABLE(day date, driver_id integer, truck_id integer, status integer, km integer, liters numeric, amount numeric, method integer)
LANGUAGE sql STABLE AS $$
        SELECT r."RefillTime"::date AS day, r."DriverId" AS driver_id, r."TruckId" AS truck_id, r."Status" AS status,
               r."DistanceKm" AS km, r."ActualLiters" AS liters, r."Amount" AS amount, r."PaymentMethod" AS method
          FROM "FuelRefills" r
         WHERE NOT r."IsDeleted"
           AND r."RefillTime"::date BETWEEN "StartDate"::date AND "EndDate"::date
           AND ("DriverIds" IS NULL OR r."DriverId" = ANY (string_to_array("DriverIds", ',')::integer[]))
           AND ("TruckIds" IS NULL OR r."TruckId" = ANY (string_to_array("TruckIds", ',')::integer[]))
           AND ("Statuses" IS NULL OR r."Status" = ANY (string_to_array("Statuses", ',')::integer[]))
;
$$;

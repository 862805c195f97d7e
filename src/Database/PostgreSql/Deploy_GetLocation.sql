-- The places with orders waiting for a dispatch run, one row a location (the ward, else district,
-- else city of the order's address of the given type) with its parent, city, coordinates and the
-- number of orders. The callers name the same filters two ways: @Statuses/@ValidStatuses
-- (comma-separated OrderStatus numbers), @PhysicalStatus or @PhysicalStatuses/@ValidPhysicalStatuses,
-- @AddressType/@DisplayAddressType; an empty list filters nothing. @AgencyId, when given, scopes
-- the orders as the dispatch order lists do (DeployService GetDeployOrders): with @DeployType by its
-- DeployConfigFactory rules; without, pickup addresses by the agency expected to pick up (or whose
-- wards hold the address) and other addresses by the agency holding the order.
DROP FUNCTION IF EXISTS Deploy_GetLocation(text, integer, text, integer, integer, text, text, integer, integer);
CREATE FUNCTION Deploy_GetLocation("Statuses" text DEFAULT NULL, "PhysicalStatus" integer DEFAULT NULL,
    "PhysicalStatuses" text DEFAULT NULL, "AddressType" integer DEFAULT NULL, "AgencyId" integer DEFAULT NULL,
    "ValidStatuses" text DEFAULT NULL, "ValidPhysicalStatuses" text DEFAULT NULL,
    "DisplayAddressType" integer DEFAULT NULL, "DeployType" integer DEFAULT NULL)
RETURNS TABLE("LocationId" integer, "LocationName" text, "ParentId" integer, "ParentName" text,
    "CityId" integer, "CityName" text, "OrderCount" integer, "Lat" double precision, "Long" double precision)
LANGUAGE sql AS $$
    WITH f AS (
        SELECT (SELECT array_agg(trim(x)::integer) FROM unnest(string_to_array(coalesce($1, $6, ''), ',')) x
                 WHERE trim(x) <> '') AS statuses,
               coalesce((SELECT array_agg(trim(x)::integer) FROM unnest(string_to_array(coalesce($3, $7, ''), ',')) x
                 WHERE trim(x) <> ''), CASE WHEN $2 IS NOT NULL THEN ARRAY[$2] END) AS physical,
               coalesce($4, $8) AS address_type, NULLIF($5, 0) AS agency, $9 AS deploy_type
    ), a AS (
        SELECT DISTINCT ON (o."Id") o."Id" AS order_id, ad."CityId" AS city_id,
               coalesce(NULLIF(ad."WardId", 0), NULLIF(ad."DistrictId", 0), ad."CityId") AS location_id
          FROM f, "OrderOps" o
          JOIN "Orders" ord ON ord."Id" = o."Id" AND NOT ord."IsDeleted"
          JOIN "OrderAddresses" ad ON ad."OrderId" = o."Id" AND NOT ad."IsDeleted"
         WHERE NOT o."IsDeleted"
           AND (f.statuses IS NULL OR o."Status" = ANY (f.statuses))
           AND (f.physical IS NULL OR o."PhysicalStatus" = ANY (f.physical))
           -- AdvanceDelivery shows the delivery address, or the return pickup address of a return order
           AND ad."AddressType" = CASE WHEN f.deploy_type = 3 THEN CASE WHEN o."OrderDirection" = 2 THEN 4 ELSE 2 END
                                       ELSE f.address_type END
           AND (f.agency IS NULL OR CASE
                WHEN coalesce(f.deploy_type, CASE WHEN f.address_type = 1 THEN 1 END) = 1 THEN
                     o."ExpectAgencyPickupId" = f.agency
                     OR EXISTS (SELECT 1 FROM "OrderAddresses" pa JOIN "Location" w ON w."Id" = pa."WardId"
                                 WHERE pa."OrderId" = o."Id" AND pa."AddressType" = 1 AND w."Level" = 3
                                   AND w."AgencyId" = f.agency)
                ELSE o."AgencyId" = f.agency
                     AND (f.deploy_type IS DISTINCT FROM 2 OR o."ExpectAgencyDeliveryId" = f.agency)
                     AND (f.deploy_type IS DISTINCT FROM 3 OR CASE WHEN o."OrderDirection" = 2
                          THEN o."ExpectAgencyReturnId" ELSE o."ExpectAgencyDeliveryId" END <> f.agency)
                     AND (f.deploy_type IS DISTINCT FROM 4 OR (o."OrderDirection" = 2 AND o."ExpectAgencyReturnId" = f.agency))
                END)
         ORDER BY o."Id", ad."Id"
    )
    SELECT a.location_id, l."Name"::text, coalesce(l."ParentId", 0), p."Name"::text,
           a.city_id, c."Name"::text, count(*)::integer, l."Lat", l."Long"
      FROM a
      LEFT JOIN "Location" l ON l."Id" = a.location_id
      LEFT JOIN "Location" p ON p."Id" = l."ParentId"
      LEFT JOIN "Location" c ON c."Id" = a.city_id
     GROUP BY a.location_id, l."Name", l."ParentId", p."Name", a.city_id, c."Name", l."Lat", l."Long"
     ORDER BY count(*) DESC, l."Name";
$$;

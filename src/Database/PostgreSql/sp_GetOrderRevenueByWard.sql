-- Order revenue by ward of the order's pickup (AddressType 1) or delivery (2) address, for orders
-- created in the period. A ward's agency is the agency covering it (Locations.AgencyId, 0 = none):
-- AgencyIds (CSV) keeps the wards those agencies cover, IncludeUnassigned adds the wards no agency
-- covers. CityId narrows to one city, Keyword to wards whose name holds it. Revenue and status
-- groups as in sp_GetOrderRevenueByAgency.
DROP FUNCTION IF EXISTS sp_GetOrderRevenueByWard(timestamptz, timestamptz, text, integer, integer, text, boolean);
CREATE FUNCTION sp_GetOrderRevenueByWard("FromDate" timestamptz, "ToDate" timestamptz, "AgencyIds" text,
                                         "AddressType" integer DEFAULT 1, "CityId" integer DEFAULT NULL,
                                         "Keyword" text DEFAULT NULL, "IncludeUnassigned" boolean DEFAULT false)
RETURNS TABLE("WardId" integer, "WardName" text, "CityName" text, "CoverageAgencyId" integer, "CoverageAgencyName" text,
              "NewCount" integer, "NewRevenue" numeric, "InProgressCount" integer, "InProgressRevenue" numeric,
              "DoneCount" integer, "DoneRevenue" numeric, "CancelledCount" integer, "CancelledRevenue" numeric,
              "TotalCount" integer, "TotalRevenue" numeric)
LANGUAGE sql STABLE AS $$
    WITH addr AS (
        SELECT DISTINCT ON (a."OrderId") a."OrderId" AS order_id, a."WardId" AS ward_id, a."CityId" AS city_id
          FROM "OrderAddresses" a
         WHERE a."AddressType" = COALESCE(sp_GetOrderRevenueByWard."AddressType", 1) AND NOT a."IsDeleted"
         ORDER BY a."OrderId", a."Id"
    ), o AS (
        SELECT addr.ward_id, addr.city_id, NULLIF(w."AgencyId", 0) AS agency_id,
               COALESCE(f."TotalFee", 0) AS revenue,
               CASE WHEN s IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN s IN (7,9,11,17,21,23,28,53,60) THEN 3
                    WHEN s IN (8,56) THEN 4
                    ELSE 2 END AS grp
          FROM "Orders" o
          JOIN addr ON addr.order_id = o."Id"
          LEFT JOIN "Location" w ON w."Id" = addr.ward_id
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          LEFT JOIN "OrderFins" f ON f."Id" = o."Id"
          CROSS JOIN LATERAL (SELECT COALESCE(op."Status", 0) AS s) st
         WHERE NOT o."IsDeleted"
           AND o."CreatedTime" >= "FromDate" AND o."CreatedTime" < "ToDate" + interval '1 second'
           AND (sp_GetOrderRevenueByWard."CityId" IS NULL OR addr.city_id = sp_GetOrderRevenueByWard."CityId")
           AND ("Keyword" IS NULL OR w."Name" ILIKE '%' || "Keyword" || '%' OR w."NameWithType" ILIKE '%' || "Keyword" || '%')
           AND (NULLIF(w."AgencyId", 0) = ANY (string_to_array(COALESCE("AgencyIds", ''), ',')::integer[])
                OR (NULLIF(w."AgencyId", 0) IS NULL AND COALESCE("IncludeUnassigned", false)))
    )
    SELECT o.ward_id, COALESCE(w."NameWithType", w."Name")::text, COALESCE(c."NameWithType", c."Name")::text,
           o.agency_id, ag."Name"::text,
           count(*) FILTER (WHERE grp = 1)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 1), 0),
           count(*) FILTER (WHERE grp = 2)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 2), 0),
           count(*) FILTER (WHERE grp = 3)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 3), 0),
           count(*) FILTER (WHERE grp = 4)::integer, COALESCE(sum(revenue) FILTER (WHERE grp = 4), 0),
           count(*)::integer, COALESCE(sum(revenue), 0)
      FROM o
      LEFT JOIN "Location" w ON w."Id" = o.ward_id
      LEFT JOIN "Location" c ON c."Id" = o.city_id
      LEFT JOIN "Agency" ag ON ag."Id" = o.agency_id
     GROUP BY o.ward_id, w."NameWithType", w."Name", c."NameWithType", c."Name", o.agency_id, ag."Name"
     ORDER BY sum(revenue) DESC, o.ward_id;
$$;

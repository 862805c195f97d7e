-- Drivers of @AgencyId with orders to hand in at the warehouse: orders in their hands (OrderOps.PicId)
-- that were picked up (PickedUp, SuccessPickup while Shipping: a SuccessPickup order handed in is
-- the warehouse's BranchReceipttedOrder) or came back from a failed delivery or return
-- (DeliveredFail, ReturnFail). @Keyword, when given, matches the name, user name or phone; one page
-- of @PageSize rows (all when 0), most orders first, each row carrying the number of drivers found.
DROP FUNCTION IF EXISTS Inbound_GetDrivers(integer, text, integer, integer);
CREATE FUNCTION Inbound_GetDrivers("AgencyId" integer, "Keyword" text, "PageNumber" integer, "PageSize" integer)
RETURNS TABLE("UserId" integer, "FullName" text, "UserName" text, "PhoneNumber" text,
    "OrderCount" integer, "TotalRecords" integer)
LANGUAGE sql AS $$
    SELECT u."Id", u."FullName"::text, u."UserName"::text, u."PhoneNumber"::text,
           count(*)::integer, (count(*) OVER ())::integer
      FROM "AspNetUsers" u
      JOIN "OrderOps" o ON o."PicId" = u."Id" AND NOT o."IsDeleted" AND o."PhysicalStatus" IN (4, 5, 15, 18)
           AND (o."PhysicalStatus" <> 5 OR o."Status" = 6)
     WHERE u."AgencyId" = $1 AND NOT u."IsDeleted"
       AND (coalesce($2, '') = '' OR u."FullName" ILIKE '%' || $2 || '%' OR u."UserName" ILIKE '%' || $2 || '%'
            OR u."PhoneNumber" ILIKE '%' || $2 || '%')
     GROUP BY u."Id", u."FullName", u."UserName", u."PhoneNumber"
     ORDER BY count(*) DESC, u."FullName", u."Id"
     LIMIT NULLIF(greatest($4, 0), 0) OFFSET (greatest($3, 1) - 1) * greatest($4, 0);
$$;

-- The orders @UserId hands in at the warehouse (in the driver's hands, PickedUp, SuccessPickup while
-- Shipping, DeliveredFail or ReturnFail; see Inbound_GetDrivers), newest first, one page of @PageSize rows (all
-- when 0). The SQL Server procedure returns the orders' photos, packages and addresses as further
-- result sets; a PostgreSQL function returns one, so those lists stay empty here (README).
DROP FUNCTION IF EXISTS Inbound_GetOrderByDriver(integer, integer, integer);
CREATE FUNCTION Inbound_GetOrderByDriver("UserId" integer, "PageNumber" integer, "PageSize" integer)
RETURNS TABLE("Id" integer, "Code" text, "Note" text, "Status" integer, "PhysicalStatus" integer,
    "StatusContent" text, "OrderDirection" text, "PicId" integer, "PicUserName" text, "PickupNote" text,
    "DeliveryNote" text, "ChargeWeight" numeric, "CollectAmount" numeric, "CodIncludeFee" numeric,
    "PayFeeType" text, "Fee" numeric, "Discount" numeric, "CodFee" numeric, "TotalFee" numeric,
    "SourceFee" numeric, "DestFee" numeric, "ReturnFee" numeric, "InsuranceFee" numeric, "SaleId" integer)
LANGUAGE sql AS $$
    SELECT o."Id", o."Code"::text, o."Note"::text, p."Status", p."PhysicalStatus", p."StatusContent"::text,
           p."OrderDirection"::text, p."PicId", p."PicUserName"::text, p."PickupNote"::text, p."DeliveryNote"::text,
           coalesce(f."ChargeWeight", 0), coalesce(f."CollectAmount", 0),
           CASE WHEN f."CodIncludeFee" THEN 1 ELSE 0 END, f."PayFeeType"::text,
           coalesce(f."Fee", 0), coalesce(f."Discount", 0), coalesce(f."CodFee", 0), coalesce(f."TotalFee", 0),
           coalesce(f."SourceFee", 0), coalesce(f."DestFee", 0), coalesce(f."ReturnFee", 0),
           coalesce(f."InsuranceFee", 0), o."SaleId"
      FROM "OrderOps" p
      JOIN "Orders" o ON o."Id" = p."Id" AND NOT o."IsDeleted"
      LEFT JOIN "OrderFins" f ON f."Id" = p."Id"
     WHERE p."PicId" = $1 AND NOT p."IsDeleted" AND p."PhysicalStatus" IN (4, 5, 15, 18)
       AND (p."PhysicalStatus" <> 5 OR p."Status" = 6)
     ORDER BY o."CreatedTime" DESC, o."Id" DESC
     LIMIT NULLIF(greatest($3, 0), 0) OFFSET (greatest($2, 1) - 1) * greatest($3, 0);
$$;

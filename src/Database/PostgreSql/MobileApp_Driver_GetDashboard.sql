-- The driver app's home screen for @UserId: orders in hand by job (those still to pick up, deliver
-- or return: the app's own pickup/delivery/return states), what the driver picked up and delivered
-- today, returns taken today (their tracks), the totals of each job, and the source fees of today's
-- pickups, the destination fees and COD amounts of today's deliveries.
DROP FUNCTION IF EXISTS MobileApp_Driver_GetDashboard(integer);
CREATE FUNCTION MobileApp_Driver_GetDashboard("UserId" integer)
RETURNS TABLE("TotalPickupOrders" integer, "TotalDeliveryOrders" integer, "TotalReturnOrders" integer,
    "PickingupOrders" integer, "DeliveryingOrders" integer, "PickedupOrders" integer,
    "DeliveredOrders" integer, "ReturningOrders" integer, "ReturnedOrders" integer,
    "TotalSourceFee" numeric, "TotalDestFee" numeric, "TotalCollectAmount" numeric)
LANGUAGE sql AS $$
    WITH d AS (SELECT date_trunc('day', now()) AS day_start),
    n AS (
        SELECT
            (SELECT count(*) FROM "OrderOps" o WHERE NOT o."IsDeleted" AND o."PicId" = $1
                AND o."PhysicalStatus" IN (3, 6))::integer AS picking,          -- PickingUp, PickupFail
            (SELECT count(*) FROM "OrderOps" o WHERE NOT o."IsDeleted" AND o."PicId" = $1
                AND o."PhysicalStatus" IN (13, 15))::integer AS delivering,     -- Delivering, DeliveredFail
            (SELECT count(*) FROM "OrderOps" o WHERE NOT o."IsDeleted" AND o."PicId" = $1
                AND o."PhysicalStatus" IN (16, 18) AND o."Status" IN (38, 14))::integer AS to_return, -- ReturnPending, ReturnFail while not taken: ReturnedFail, ReturningFail
            (SELECT count(*) FROM "OrderOps" o, d WHERE NOT o."IsDeleted" AND o."PickedupById" = $1
                AND o."PickupTime" >= d.day_start)::integer AS picked,
            (SELECT count(*) FROM "OrderOps" o, d WHERE NOT o."IsDeleted" AND o."DeliveredById" = $1
                AND o."DeliveryDate" >= d.day_start)::integer AS delivered,
            (SELECT count(DISTINCT t."OrderId") FROM "OrderTracks" t, d WHERE NOT t."IsDeleted" AND t."PicId" = $1
                AND t."TrackActionType" = 5 AND t."CreatedTime" >= d.day_start)::integer AS returned, -- OrderActionType.Return
            (SELECT coalesce(sum(f."SourceFee"), 0) FROM "OrderOps" o JOIN "OrderFins" f ON f."Id" = o."Id", d
              WHERE NOT o."IsDeleted" AND o."PickedupById" = $1 AND o."PickupTime" >= d.day_start) AS source_fee,
            (SELECT coalesce(sum(f."DestFee"), 0) FROM "OrderOps" o JOIN "OrderFins" f ON f."Id" = o."Id", d
              WHERE NOT o."IsDeleted" AND o."DeliveredById" = $1 AND o."DeliveryDate" >= d.day_start) AS dest_fee,
            (SELECT coalesce(sum(f."CollectAmount"), 0) FROM "OrderOps" o JOIN "OrderFins" f ON f."Id" = o."Id", d
              WHERE NOT o."IsDeleted" AND o."DeliveredById" = $1 AND o."DeliveryDate" >= d.day_start) AS collect
    )
    SELECT picking + picked, delivering + delivered, to_return + returned,
           picking, delivering, picked, delivered, to_return, returned,
           source_fee, dest_fee, collect
      FROM n;
$$;

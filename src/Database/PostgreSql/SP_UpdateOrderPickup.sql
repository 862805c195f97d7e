-- A successful pickup. From the driver app: Processing/PickupFail while PickingUp/PickupFail ->
-- Shipping, SuccessPickup; from the operation screen: Pending/Placing while Pending/Updating ->
-- Processing, PickedUp. Stamps who picked it up, when, at which agency.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderPickup(integer, integer, text, integer);
CREATE FUNCTION SP_UpdateOrderPickup(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[5, 3, 6, 5], [5, 6, 6, 5], [12, 3, 6, 5], [12, 6, 6, 5],
                 [2, 20, 5, 4], [2, 22, 5, 4], [19, 20, 5, 4], [19, 22, 5, 4]],
           1, 'Lấy hàng thành công') s;
    IF "Result" = 1 THEN
        UPDATE "OrderOps" SET "PickedupById" = "PicId", "PickedupByUserName" = "PicUserName",
               "PickupTime" = now(), "AgencyPickedupId" = "AgencyId"
         WHERE "Id" = "OrderId";
        INSERT INTO "OrderTimeTracks" ("Id", "PickupTime", "CreatedTime", "CreatedBy", "CreatedByUserName",
            "UpdatedTime", "UpdatedBy", "UpdatedByUserName", "IsDeleted")
        VALUES ("OrderId", now(), now(), "PicId", "PicUserName", now(), "PicId", "PicUserName", false)
        ON CONFLICT ("Id") DO UPDATE SET "PickupTime" = now(), "UpdatedTime" = now(),
            "UpdatedBy" = "PicId", "UpdatedByUserName" = "PicUserName";
    END IF;
END $$;

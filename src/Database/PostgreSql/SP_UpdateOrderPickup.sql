-- A successful pickup, from the driver app or the operation screen: Processing/PickupFail while
-- PickingUp/PickupFail -> Shipping, SuccessPickup. Stamps who picked it up, when, at which agency;
-- a fee the sender pays (SourceFee) that no one has collected yet is the picker's to hold: he is its
-- cashier (and first cashier), collected now at stage HeldByDriver (= Success, OrderFeeStage 4), which
-- the driver's financial info, his transfer slip and the liability reports read.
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
           ARRAY[[1, 3, 6, 5], [1, 6, 6, 5], [12, 3, 6, 5], [12, 6, 6, 5]],
           1, 'Lấy hàng thành công') s;
    IF "Result" = 1 THEN
        UPDATE "OrderOps" SET "PickedupById" = "PicId", "PickedupByUserName" = "PicUserName",
               "PickupTime" = now(), "AgencyPickedupId" = "AgencyId"
         WHERE "Id" = "OrderId";
        UPDATE "OrderFins" SET "SourceFeeCashierId" = "PicId", "SourceFeeCashierUsername" = "PicUserName",
               "SourceFeeCashierAgencyId" = NULLIF("AgencyId", 0), "SourceFeeCollectedTime" = now(), "SourceFeeStage" = 4,
               "OriginalSourceFeeCashierId" = coalesce("OriginalSourceFeeCashierId", "PicId"),
               "OriginalSourceFeeCashierUsername" = coalesce("OriginalSourceFeeCashierUsername", "PicUserName")
         WHERE "Id" = "OrderId" AND "SourceFee" > 0 AND "SourceFeeCashierId" = 0;
        INSERT INTO "OrderTimeTracks" ("Id", "PickupTime", "CreatedTime", "CreatedBy", "CreatedByUserName",
            "UpdatedTime", "UpdatedBy", "UpdatedByUserName", "IsDeleted")
        VALUES ("OrderId", now(), now(), "PicId", "PicUserName", now(), "PicId", "PicUserName", false)
        ON CONFLICT ("Id") DO UPDATE SET "PickupTime" = now(), "UpdatedTime" = now(),
            "UpdatedBy" = "PicId", "UpdatedByUserName" = "PicUserName";
        -- A fee collected and not yet booked is booked at its collection time (the cash flow's fee detail reads it).
        UPDATE "OrderTimeTracks" t SET "HeadSourceFeeTime" = f."SourceFeeCollectedTime"
          FROM "OrderFins" f WHERE t."Id" = "OrderId" AND f."Id" = "OrderId" AND t."HeadSourceFeeTime" IS NULL;
    END IF;
END $$;

-- A successful delivery, from the driver app or the operation screen: Shipping/DeliveredFail while
-- Delivering/DeliveredFail -> Delivered, SuccessDeliver. Stamps who delivered it, when, at which
-- agency; the COD (CollectAmount) and a fee the receiver pays (DestFee) that no one has collected yet
-- are the deliverer's to hold: he is their cashier (and first cashier), collected now at stage
-- HeldByDriver (= Success, OrderCodStage 3, OrderFeeStage 4), which the driver's financial info, his
-- transfer slip and the liability reports read.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderDelivery(integer, integer, text, integer);
CREATE FUNCTION SP_UpdateOrderDelivery(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[6, 13, 7, 14], [6, 15, 7, 14], [13, 13, 7, 14], [13, 15, 7, 14]],
           3, 'Giao hàng thành công') s;
    IF "Result" = 1 THEN
        UPDATE "OrderOps" SET "DeliveredById" = "PicId", "DeliveredByUserName" = "PicUserName",
               "DeliveryDate" = now(), "AgencyDeliveredId" = "AgencyId"
         WHERE "Id" = "OrderId";
        UPDATE "OrderFins" SET "CodCashierId" = "PicId", "CodCashierUsername" = "PicUserName",
               "CodCashierAgencyId" = NULLIF("AgencyId", 0), "CodCollectedTime" = now(), "CodStage" = 3,
               "OriginalCodCashierId" = coalesce("OriginalCodCashierId", "PicId"),
               "OriginalCodCashierUsername" = coalesce("OriginalCodCashierUsername", "PicUserName")
         WHERE "Id" = "OrderId" AND "CollectAmount" > 0 AND "CodCashierId" = 0;
        UPDATE "OrderFins" SET "DestFeeCashierId" = "PicId", "DestFeeCashierUsername" = "PicUserName",
               "DestFeeCashierAgencyId" = NULLIF("AgencyId", 0), "DestFeeCollectedTime" = now(), "DestFeeStage" = 4,
               "OriginalDestFeeCashierId" = coalesce("OriginalDestFeeCashierId", "PicId"),
               "OriginalDestFeeCashierUsername" = coalesce("OriginalDestFeeCashierUsername", "PicUserName")
         WHERE "Id" = "OrderId" AND "DestFee" > 0 AND "DestFeeCashierId" = 0;
        INSERT INTO "OrderTimeTracks" ("Id", "DeliveryDate", "CreatedTime", "CreatedBy", "CreatedByUserName",
            "UpdatedTime", "UpdatedBy", "UpdatedByUserName", "IsDeleted")
        VALUES ("OrderId", now(), now(), "PicId", "PicUserName", now(), "PicId", "PicUserName", false)
        ON CONFLICT ("Id") DO UPDATE SET "DeliveryDate" = now(), "UpdatedTime" = now(),
            "UpdatedBy" = "PicId", "UpdatedByUserName" = "PicUserName";
        -- A dest fee collected and not yet booked is booked at its collection time (the cash flow's fee detail reads it).
        UPDATE "OrderTimeTracks" t SET "HeadDestFeeTime" = f."DestFeeCollectedTime"
          FROM "OrderFins" f WHERE t."Id" = "OrderId" AND f."Id" = "OrderId" AND t."HeadDestFeeTime" IS NULL;
    END IF;
END $$;

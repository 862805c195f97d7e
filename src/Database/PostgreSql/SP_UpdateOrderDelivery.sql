-- A successful delivery. From the driver app: Shipping/DeliveredFail while Delivering/DeliveredFail ->
-- Delivered, SuccessDeliver; from the operation screen: Processing/Booking while Released/Booking ->
-- Finished, Finished. Stamps who delivered it, when, at which agency.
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
           ARRAY[[6, 13, 7, 14], [6, 15, 7, 14], [13, 13, 7, 14], [13, 15, 7, 14],
                 [5, 23, 9, 38], [5, 30, 9, 38], [18, 23, 9, 38], [18, 30, 9, 38]],
           3, 'Giao hàng thành công') s;
    IF "Result" = 1 THEN
        UPDATE "OrderOps" SET "DeliveredById" = "PicId", "DeliveredByUserName" = "PicUserName",
               "DeliveryDate" = now(), "AgencyDeliveredId" = "AgencyId"
         WHERE "Id" = "OrderId";
        INSERT INTO "OrderTimeTracks" ("Id", "DeliveryDate", "CreatedTime", "CreatedBy", "CreatedByUserName",
            "UpdatedTime", "UpdatedBy", "UpdatedByUserName", "IsDeleted")
        VALUES ("OrderId", now(), now(), "PicId", "PicUserName", now(), "PicId", "PicUserName", false)
        ON CONFLICT ("Id") DO UPDATE SET "DeliveryDate" = now(), "UpdatedTime" = now(),
            "UpdatedBy" = "PicId", "UpdatedByUserName" = "PicUserName";
    END IF;
END $$;

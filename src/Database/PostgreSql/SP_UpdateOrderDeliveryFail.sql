-- A failed delivery attempt: Shipping/DeliveredFail while Delivering/DeliveredFail -> DeliveredFail,
-- DeliveredFail (repeats allowed); the track takes the given action type. The reason goes to the
-- track name and the delivery note.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderDeliveryFail(integer, integer, text, integer, text, integer);
CREATE FUNCTION SP_UpdateOrderDeliveryFail(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    "Reason" text, "TrackActionType" integer,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[6, 13, 13, 15], [6, 15, 13, 15], [13, 13, 13, 15], [13, 15, 13, 15]],
           "TrackActionType", 'Giao hàng thất bại' || CASE WHEN "Reason" <> '' THEN ': ' || "Reason" ELSE '' END) s;
    IF "Result" = 1 AND "Reason" <> '' THEN
        UPDATE "OrderOps" SET "DeliveryNote" = "Reason", "StatusContent" = "Reason" WHERE "Id" = "OrderId";
    END IF;
END $$;

-- A failed pickup attempt: Processing/PickupFail while PickingUp/PickupFail -> PickupFail, PickupFail
-- (repeats allowed). The reason goes to the track name and the pickup note.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderPickupFail(integer, integer, text, integer, text);
CREATE FUNCTION SP_UpdateOrderPickupFail(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    "Reason" text,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[5, 3, 12, 6], [5, 6, 12, 6], [12, 3, 12, 6], [12, 6, 12, 6]],
           2, 'Lấy hàng thất bại' || CASE WHEN "Reason" <> '' THEN ': ' || "Reason" ELSE '' END) s;
    IF "Result" = 1 AND "Reason" <> '' THEN
        UPDATE "OrderOps" SET "PickupNote" = "Reason", "StatusContent" = "Reason" WHERE "Id" = "OrderId";
    END IF;
END $$;

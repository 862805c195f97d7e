-- A failed return attempt: ReturnedFail (ReturnInProcess)/ReturningFail while ReturnPending
-- (Returning)/ReturnFail -> ReturningFail, ReturnFail (repeats allowed). The reason goes to the track name and the return note.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderReturnFail(integer, integer, text, integer, text);
CREATE FUNCTION SP_UpdateOrderReturnFail(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    "Reason" text,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[38, 16, 14, 18], [38, 18, 14, 18], [14, 16, 14, 18], [14, 18, 14, 18]],
           6, 'Hoàn hàng thất bại' || CASE WHEN "Reason" <> '' THEN ': ' || "Reason" ELSE '' END) s;
    IF "Result" = 1 AND "Reason" <> '' THEN
        UPDATE "OrderOps" SET "ReturnNote" = "Reason", "StatusContent" = "Reason" WHERE "Id" = "OrderId";
    END IF;
END $$;

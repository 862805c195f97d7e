-- The driver takes a return: ReturnedFail (ReturnInProcess, set to return)/ReturningFail while
-- ReturnPending (Returning, assigned for the return)/ReturnFail -> Returning, Returning.
-- Result codes are those of the Result enum (1 Success, 3 Fail); statuses are OrderStatus /
-- OrderPhysicalStatus numbers, the track's action an OrderActionType number.
DROP FUNCTION IF EXISTS SP_UpdateOrderReturn(integer, integer, text, integer);
CREATE FUNCTION SP_UpdateOrderReturn(
    "OrderId" integer, "PicId" integer, "PicUserName" text, "AgencyId" integer,
    OUT "Result" integer, OUT "Message" text, OUT "OrderTrackId" uuid)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
BEGIN
    SELECT s.result, s.message, s.track_id INTO "Result", "Message", "OrderTrackId"
      FROM order_driverstep("OrderId", "PicId", "PicUserName", "AgencyId",
           ARRAY[[38, 16, 10, 16], [38, 18, 10, 16], [14, 16, 10, 16], [14, 18, 10, 16]],
           5, 'Đang hoàn hàng') s;
END $$;

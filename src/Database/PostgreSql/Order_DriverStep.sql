-- Shared step of the SP_UpdateOrder* routines (driver pickup, delivery, return and their failures):
-- the order must exist, not be deleted and be in the hands of @PicId; its (Status, PhysicalStatus)
-- must match the "from" pair of one of the given transitions, rows of
-- {from Status, from PhysicalStatus, to Status, to PhysicalStatus} (OrderStatus/OrderPhysicalStatus
-- numbers). The status change and its OrderTracks row are written together. Result codes are those
-- of the Result enum: 1 Success, 3 Fail.
DROP FUNCTION IF EXISTS order_driverstep(integer, integer, text, integer, integer[], integer, text);
CREATE FUNCTION order_driverstep(
    order_id integer, pic_id integer, pic_user_name text, agency_id integer,
    transitions integer[], track_action integer, track_name text,
    OUT result integer, OUT message text, OUT track_id uuid)
LANGUAGE plpgsql AS $$
DECLARE
    ops "OrderOps"%ROWTYPE;
    code text;
    i integer;
BEGIN
    SELECT * INTO ops FROM "OrderOps" WHERE "Id" = order_id AND NOT "IsDeleted" FOR UPDATE;
    IF NOT FOUND OR ops."PicId" <> pic_id THEN
        result := 3; message := 'Không tìm thấy đơn hàng yêu cầu'; track_id := NULL;
        RETURN;
    END IF;
    FOR i IN 1 .. coalesce(array_length(transitions, 1), 0) LOOP
        IF transitions[i][1] = ops."Status" AND transitions[i][2] = ops."PhysicalStatus" THEN
            UPDATE "OrderOps"
               SET "Status" = transitions[i][3], "PhysicalStatus" = transitions[i][4],
                   "UpdatedTime" = now(), "UpdatedBy" = pic_id, "UpdatedByUserName" = pic_user_name
             WHERE "Id" = order_id;
            SELECT "Code" INTO code FROM "Orders" WHERE "Id" = order_id;
            track_id := gen_random_uuid();
            INSERT INTO "OrderTracks" ("Id", "OrderId", "OrderCode", "Name", "TrackActionType", "OrderTrackType",
                "ActionSource", "PicId", "PicUserName", "AgencyId", "PhoneContact", "DataBefore", "DataAfter",
                "TransitStatus", "CreatedTime", "CreatedBy", "CreatedByUserName", "UpdatedTime", "UpdatedBy",
                "UpdatedByUserName", "IsDeleted")
            VALUES (track_id, order_id, code, track_name, track_action,
                10, -- OrderTrackType.DriverAction
                6,  -- ActionSource.App
                pic_id, pic_user_name, NULLIF(agency_id, 0), '',
                json_build_object('Status', ops."Status", 'PhysicalStatus', ops."PhysicalStatus")::text,
                json_build_object('Status', transitions[i][3], 'PhysicalStatus', transitions[i][4])::text,
                0, now(), pic_id, pic_user_name, now(), pic_id, pic_user_name, false);
            result := 1; message := 'Cập nhật thành công';
            RETURN;
        END IF;
    END LOOP;
    result := 3; track_id := NULL;
    message := 'Trạng thái cập nhật không hợp lệ với trạng thái hiện tại của đơn hàng';
END $$;

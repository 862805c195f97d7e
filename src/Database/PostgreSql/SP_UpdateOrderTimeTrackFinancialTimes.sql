-- Stamps when each of an order's fees reached the head office: every stage given (not null) sets
-- its fee's time and head-office time (SourceFeeTime/HeadSourceFeeTime ...) to @CurrentTime, or to
-- now when that is null; a stage left null leaves its times as they are. The OrderTimeTracks row
-- shares the order's Id and is made when missing. Result codes are those of the Result enum
-- (1 Success, 6 NotFound).
DROP FUNCTION IF EXISTS SP_UpdateOrderTimeTrackFinancialTimes(integer, integer, integer, integer, integer, integer, timestamptz, integer, text);
CREATE FUNCTION SP_UpdateOrderTimeTrackFinancialTimes(
    "OrderId" integer, "SourceFeeStage" integer, "DestFeeStage" integer, "TransferFeeStage" integer,
    "CodStage" integer, "DeductCodFeeStage" integer, "CurrentTime" timestamptz,
    "UpdatedBy" integer, "UpdatedByUserName" text,
    OUT "Result" integer, OUT "Message" text)
LANGUAGE plpgsql AS $$
#variable_conflict use_variable
DECLARE
    t timestamptz := coalesce("CurrentTime", now());
    by_id integer := coalesce("UpdatedBy", 0);
BEGIN
    IF NOT EXISTS (SELECT 1 FROM "Orders" o WHERE o."Id" = "OrderId" AND NOT o."IsDeleted") THEN
        "Result" := 6; "Message" := 'Không tìm thấy đơn hàng yêu cầu';
        RETURN;
    END IF;
    INSERT INTO "OrderTimeTracks" AS tt ("Id", "CreatedTime", "CreatedBy", "CreatedByUserName",
        "UpdatedTime", "UpdatedBy", "UpdatedByUserName", "IsDeleted")
    VALUES ("OrderId", t, by_id, "UpdatedByUserName", t, by_id, "UpdatedByUserName", false)
    ON CONFLICT ("Id") DO NOTHING;
    UPDATE "OrderTimeTracks" tt SET
        "SourceFeeTime" = CASE WHEN "SourceFeeStage" IS NULL THEN tt."SourceFeeTime" ELSE t END,
        "HeadSourceFeeTime" = CASE WHEN "SourceFeeStage" IS NULL THEN tt."HeadSourceFeeTime" ELSE t END,
        "DestFeeTime" = CASE WHEN "DestFeeStage" IS NULL THEN tt."DestFeeTime" ELSE t END,
        "HeadDestFeeTime" = CASE WHEN "DestFeeStage" IS NULL THEN tt."HeadDestFeeTime" ELSE t END,
        "TransferFeeTime" = CASE WHEN "TransferFeeStage" IS NULL THEN tt."TransferFeeTime" ELSE t END,
        "HeadTransferFeeTime" = CASE WHEN "TransferFeeStage" IS NULL THEN tt."HeadTransferFeeTime" ELSE t END,
        "CodTime" = CASE WHEN "CodStage" IS NULL THEN tt."CodTime" ELSE t END,
        "HeadCodTime" = CASE WHEN "CodStage" IS NULL THEN tt."HeadCodTime" ELSE t END,
        "DeductCodFeeTime" = CASE WHEN "DeductCodFeeStage" IS NULL THEN tt."DeductCodFeeTime" ELSE t END,
        "HeadDeductCodFeeTime" = CASE WHEN "DeductCodFeeStage" IS NULL THEN tt."HeadDeductCodFeeTime" ELSE t END,
        "UpdatedTime" = t, "UpdatedBy" = by_id, "UpdatedByUserName" = "UpdatedByUserName"
    WHERE tt."Id" = "OrderId";
    "Result" := 1; "Message" := 'Cập nhật thời gian tài chính thành công';
END $$;

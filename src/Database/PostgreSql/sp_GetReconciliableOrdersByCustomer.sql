-- The orders of one customer that a reconciliation slip can take: live orders whose journey ended
-- (OrderOps.Status delivered or returned: 7,9,11,17,21,23,28), holding money to settle (a COD, or a
-- fee paid by transfer or out of the COD: PayFeeType 3 or 5 with TotalFee > 0), whose COD was not yet
-- paid out (CodStage not 15..18, 20, 21), and on no slip but a deleted one (slip Status 7), as the slip
-- creation checks. AppliedFeeAmount is the TotalFee for PayFeeType 3 or 5, else 0; NetAmount the COD
-- less that fee; sender and receiver from the pickup (1) and delivery (2) addresses; oldest first.
DROP FUNCTION IF EXISTS sp_GetReconciliableOrdersByCustomer(integer);
CREATE FUNCTION sp_GetReconciliableOrdersByCustomer("CustomerId" integer)
RETURNS TABLE("OrderId" integer, "OrderCode" text, "PartnerCode" text, "CustomerCode" text,
              "AppliedCodAmount" numeric, "AppliedFeeAmount" numeric, "NetAmount" numeric,
              "DeliveredDate" timestamptz, "CodCollectedDate" timestamptz, "OrderStatus" integer, "PhysicalStatus" integer,
              "ChargeWeight" numeric, "ShippingFee" numeric, "SenderAddress" text, "SenderName" text, "SenderPhone" text,
              "DeliveryAddress" text, "ReceiverName" text, "ReceiverPhone" text, "Note" text, "ProductInfo" text)
LANGUAGE sql STABLE AS $$
    SELECT o."Id", o."Code"::text, COALESCE(o."PartnerCode", '')::text, COALESCE(c."UserName", '')::text,
           f."CollectAmount", x.fee, f."CollectAmount" - x.fee,
           op."DeliveryDate", f."CodCollectedTime", op."Status", op."PhysicalStatus",
           f."ChargeWeight"::numeric, f."Fee",
           COALESCE(sa."Address1", '')::text, COALESCE(sa."Name", '')::text, COALESCE(sa."PhoneNumber1", '')::text,
           COALESCE(ra."Address1", '')::text, COALESCE(ra."Name", '')::text, COALESCE(ra."PhoneNumber1", '')::text,
           COALESCE(o."Note", '')::text, COALESCE(o."ProductName", '')::text
      FROM "Orders" o
      JOIN "OrderFins" f ON f."Id" = o."Id"
      JOIN "OrderOps" op ON op."Id" = o."Id"
      JOIN "Customers" c ON c."Id" = o."CustomerId"
      CROSS JOIN LATERAL (SELECT CASE WHEN f."PayFeeType" IN (3, 5) THEN f."TotalFee" ELSE 0 END AS fee) x
      LEFT JOIN LATERAL (SELECT a."Address1", a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 1 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) sa ON true
      LEFT JOIN LATERAL (SELECT a."Address1", a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 2 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) ra ON true
     WHERE o."CustomerId" = $1 AND NOT o."IsDeleted"
       AND op."Status" IN (7, 9, 11, 17, 21, 23, 28)
       AND (f."CollectAmount" > 0 OR x.fee > 0)
       AND f."CodStage" NOT IN (15, 16, 17, 18, 20, 21)
       AND NOT EXISTS (SELECT 1 FROM "CustomerReconciliationSlipDetails" d
                         JOIN "CustomerReconciliationSlips" s ON s."Id" = d."CustomerReconciliationSlipId"
                        WHERE d."OrderId" = o."Id" AND NOT d."IsDeleted" AND NOT s."IsDeleted" AND s."Status" <> 7)
     ORDER BY o."CreatedTime", o."Id"
$$;

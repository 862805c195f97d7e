-- The orders of one customer a transfer payment bill can take, as the bill creation checks them: live
-- orders whose sender pays (OrderFins.PayFeeType 9) a fee owed as debt (TransferFeeStage 3), with a
-- fee (TransferFee or TotalFee > 0), in a status the bill accepts (OrderOps.Status 42,45,44,37,36,24,13,
-- 43,10,56,41,60) and on no draft bill (TransferPaymentBills.Status 0). TransferFeeAmount is the
-- TransferFee, else the TotalFee; sender and receiver from the pickup (1) and delivery (2) addresses.
DROP FUNCTION IF EXISTS SP_GetTransferableOrdersByCustomer(integer);
CREATE FUNCTION SP_GetTransferableOrdersByCustomer("CustomerId" integer)
RETURNS TABLE("OrderId" integer, "OrderCode" text, "OrderCreatedTime" timestamptz,
              "SenderName" text, "SenderAddress" text, "SenderPhone" text,
              "ReceiverName" text, "ReceiverAddress" text, "ReceiverPhone" text,
              "TransferFeeAmount" numeric, "Status" integer, "PhysicalStatus" integer, "ProductInfo" text)
LANGUAGE sql STABLE AS $$
    SELECT o."Id", o."Code"::text, o."CreatedTime",
           COALESCE(sa."Name", '')::text, COALESCE(sa."Address1", '')::text, COALESCE(sa."PhoneNumber1", '')::text,
           COALESCE(ra."Name", '')::text, COALESCE(ra."Address1", '')::text, COALESCE(ra."PhoneNumber1", '')::text,
           CASE WHEN f."TransferFee" > 0 THEN f."TransferFee" ELSE f."TotalFee" END,
           op."Status", op."PhysicalStatus", COALESCE(o."ProductName", '')::text
      FROM "Orders" o
      JOIN "OrderFins" f ON f."Id" = o."Id"
      JOIN "OrderOps" op ON op."Id" = o."Id"
      LEFT JOIN LATERAL (SELECT a."Address1", a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 1 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) sa ON true
      LEFT JOIN LATERAL (SELECT a."Address1", a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 2 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) ra ON true
     WHERE o."CustomerId" = $1 AND NOT o."IsDeleted"
       AND op."Status" IN (42, 45, 44, 37, 36, 24, 13, 43, 10, 56, 41, 60)
       AND (f."TransferFee" > 0 OR f."TotalFee" > 0)
       AND f."PayFeeType" = 9 AND f."TransferFeeStage" = 3
       AND NOT EXISTS (SELECT 1 FROM "TransferPaymentBillOrders" bo JOIN "TransferPaymentBills" b ON b."Id" = bo."TransferPaymentBillId"
                        WHERE bo."OrderId" = o."Id" AND NOT bo."IsDeleted" AND NOT b."IsDeleted" AND b."Status" = 0)
     ORDER BY o."CreatedTime", o."Id"
$$;

-- The orders one customer owes as receivables, for the Excel export: the order set of
-- sp_GetCustomerArSummary (fee owed as debt, TransferFeeStage 3, not cancelled), oldest first.
-- DebtAmount is the TransferFee, else the TotalFee; CodAmount the order's COD; sender and receiver
-- from the order's pickup (1) and delivery (2) addresses; OrderStatus the OrderOps status number.
DROP FUNCTION IF EXISTS sp_ExportCustomerArOrders(integer);
CREATE FUNCTION sp_ExportCustomerArOrders("customer_id" integer)
RETURNS TABLE("OrderCode" text, "PartnerCode" text, "CustomerName" text, "CustomerCode" text,
              "SenderName" text, "SenderPhone" text, "ReceiverName" text, "ReceiverPhone" text,
              "DebtAmount" numeric, "TotalFee" numeric, "CodAmount" numeric, "Note" text,
              "OrderStatus" integer, "OrderDate" timestamptz, "DeliveryDate" timestamptz)
LANGUAGE sql STABLE AS $$
    SELECT o."Code"::text, COALESCE(o."PartnerCode", '')::text, COALESCE(c."FullName", '')::text, COALESCE(c."UserName", '')::text,
           COALESCE(sa."Name", '')::text, COALESCE(sa."PhoneNumber1", '')::text, COALESCE(ra."Name", '')::text, COALESCE(ra."PhoneNumber1", '')::text,
           CASE WHEN f."TransferFee" > 0 THEN f."TransferFee" ELSE f."TotalFee" END, f."TotalFee", f."CollectAmount",
           COALESCE(o."Note", '')::text, COALESCE(op."Status", 0), o."CreatedTime", op."DeliveryDate"
      FROM "Orders" o
      JOIN "OrderFins" f ON f."Id" = o."Id"
      JOIN "Customers" c ON c."Id" = o."CustomerId"
      LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
      LEFT JOIN LATERAL (SELECT a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 1 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) sa ON true
      LEFT JOIN LATERAL (SELECT a."Name", a."PhoneNumber1" FROM "OrderAddresses" a
                          WHERE a."OrderId" = o."Id" AND a."AddressType" = 2 AND NOT a."IsDeleted" ORDER BY a."Id" LIMIT 1) ra ON true
     WHERE o."CustomerId" = $1 AND NOT o."IsDeleted" AND f."TransferFeeStage" = 3 AND COALESCE(op."Status", 0) <> 8
     ORDER BY o."CreatedTime", o."Id"
$$;

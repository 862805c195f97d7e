-- A page of the customers with orders waiting for a transfer payment bill, one row a customer, over
-- the order set of SP_GetTransferableOrdersByCustomer: PendingOrderCount of them, TotalPendingAmount
-- their fees (TransferFee, else TotalFee). SearchTerm matches the customer's name, phone, user name or
-- email; SaleId narrows to the customers that user manages (Customers.ManagerId). The customer waiting
-- longest comes first; PageIndex counts from 1. TotalRecord is the number of customers.
DROP FUNCTION IF EXISTS SP_SearchCustomersForTransferPayment(text, integer, integer, integer);
CREATE FUNCTION SP_SearchCustomersForTransferPayment("SearchTerm" text DEFAULT NULL, "PageIndex" integer DEFAULT 1,
    "PageSize" integer DEFAULT 15, "SaleId" integer DEFAULT NULL)
RETURNS TABLE("CustomerId" integer, "CustomerName" text, "CustomerPhone" text, "CustomerEmail" text, "CustomerAddress" text,
              "PendingOrderCount" integer, "TotalPendingAmount" numeric, "OldestOrderDate" timestamptz, "LatestOrderDate" timestamptz,
              "ManagerId" integer, "ManagerName" text, "CanCreateBill" boolean, "TotalRecord" integer)
LANGUAGE sql STABLE AS $$
    WITH p AS (SELECT NULLIF(btrim($1), '') AS keyword, GREATEST(COALESCE($2, 1), 1) AS page_index,
                      COALESCE($3, 15) AS page_size, $4 AS sale_id),
    g AS (
        SELECT c."Id" AS customer_id, c."FullName", c."PhoneNumber", c."Email", c."Address", c."ManagerId",
               COALESCE(u."FullName", u."UserName") AS manager_name,
               count(*)::integer AS order_count,
               sum(CASE WHEN f."TransferFee" > 0 THEN f."TransferFee" ELSE f."TotalFee" END) AS amount,
               min(o."CreatedTime") AS oldest, max(o."CreatedTime") AS latest
          FROM "Orders" o
          JOIN "OrderFins" f ON f."Id" = o."Id"
          JOIN "OrderOps" op ON op."Id" = o."Id"
          JOIN "Customers" c ON c."Id" = o."CustomerId"
          LEFT JOIN "AspNetUsers" u ON u."Id" = c."ManagerId"
          CROSS JOIN p
         WHERE NOT o."IsDeleted"
           AND op."Status" IN (42, 45, 44, 37, 36, 24, 13, 43, 10, 56, 41, 60)
           AND (f."TransferFee" > 0 OR f."TotalFee" > 0)
           AND f."PayFeeType" = 9 AND f."TransferFeeStage" = 3
           AND NOT EXISTS (SELECT 1 FROM "TransferPaymentBillOrders" bo JOIN "TransferPaymentBills" b ON b."Id" = bo."TransferPaymentBillId"
                            WHERE bo."OrderId" = o."Id" AND NOT bo."IsDeleted" AND NOT b."IsDeleted" AND b."Status" = 0)
           AND (p.sale_id IS NULL OR c."ManagerId" = p.sale_id)
           AND (p.keyword IS NULL OR c."FullName" ILIKE '%' || p.keyword || '%' OR c."PhoneNumber" ILIKE '%' || p.keyword || '%'
                OR c."UserName" ILIKE '%' || p.keyword || '%' OR c."Email" ILIKE '%' || p.keyword || '%')
         GROUP BY c."Id", c."FullName", c."PhoneNumber", c."Email", c."Address", c."ManagerId", u."FullName", u."UserName"
    ),
    r AS (SELECT g.*, count(*) OVER () AS total, (row_number() OVER (ORDER BY g.oldest, g.customer_id))::integer AS rn FROM g)
    SELECT r.customer_id, COALESCE(r."FullName", '')::text, COALESCE(r."PhoneNumber", '')::text, COALESCE(r."Email", '')::text,
           COALESCE(r."Address", '')::text, r.order_count, r.amount, r.oldest, r.latest, r."ManagerId",
           COALESCE(r.manager_name, '')::text, true, r.total::integer
      FROM r CROSS JOIN p
     WHERE p.page_size <= 0 OR r.rn > (p.page_index - 1) * p.page_size AND r.rn <= p.page_index * p.page_size
     ORDER BY r.rn
$$;

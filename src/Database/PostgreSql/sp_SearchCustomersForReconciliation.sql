-- A page of the customers with orders waiting for reconciliation, one row a customer, over the order
-- set of sp_GetReconciliableOrdersByCustomer. CodOrderCount counts orders with a COD,
-- BankTransferOrderCount those whose fee is paid by transfer (PayFeeType 3); TotalCodFee is the fee
-- taken out of the COD (PayFeeType 5), TotalTransferFee the fee paid by transfer, EstimatedNetAmount
-- the COD less both. SearchKeyword matches the customer's name, phone, user name or email;
-- FromDate/ToDate bound the orders' creation; ManagerIds (comma-separated, null = all) the customers'
-- managers. The customer waiting longest comes first; PageNumber counts from 1. TotalRecords is the
-- number of customers.
DROP FUNCTION IF EXISTS sp_SearchCustomersForReconciliation(text, timestamptz, timestamptz, text, integer, integer);
CREATE FUNCTION sp_SearchCustomersForReconciliation("SearchKeyword" text DEFAULT NULL, "FromDate" timestamptz DEFAULT NULL,
    "ToDate" timestamptz DEFAULT NULL, "ManagerIds" text DEFAULT NULL, "PageNumber" integer DEFAULT 1, "PageSize" integer DEFAULT 200)
RETURNS TABLE("CustomerId" integer, "FullName" text, "PhoneNumber" text, "UserName" text, "Email" text,
              "TotalOrderCount" integer, "CodOrderCount" integer, "BankTransferOrderCount" integer,
              "TotalCodAmount" numeric, "TotalCodFee" numeric, "TotalTransferFee" numeric, "EstimatedNetAmount" numeric,
              "OldestOrderDate" timestamptz, "LatestOrderDate" timestamptz, "TotalRecords" integer)
LANGUAGE sql STABLE AS $$
    WITH p AS (SELECT NULLIF(btrim($1), '') AS keyword, $2 AS from_date, $3 AS to_date,
                      string_to_array(NULLIF(btrim($4), ''), ',')::integer[] AS managers, $4 IS NULL AS all_managers,
                      GREATEST(COALESCE($5, 1), 1) AS page_number, COALESCE($6, 200) AS page_size),
    g AS (
        SELECT c."Id" AS customer_id, c."FullName", c."PhoneNumber", c."UserName", c."Email",
               count(*)::integer AS total_count,
               (count(*) FILTER (WHERE f."CollectAmount" > 0))::integer AS cod_count,
               (count(*) FILTER (WHERE f."PayFeeType" = 3))::integer AS transfer_count,
               sum(f."CollectAmount") AS cod,
               COALESCE(sum(f."TotalFee") FILTER (WHERE f."PayFeeType" = 5), 0) AS cod_fee,
               COALESCE(sum(f."TotalFee") FILTER (WHERE f."PayFeeType" = 3), 0) AS transfer_fee,
               min(o."CreatedTime") AS oldest, max(o."CreatedTime") AS latest
          FROM "Orders" o
          JOIN "OrderFins" f ON f."Id" = o."Id"
          JOIN "OrderOps" op ON op."Id" = o."Id"
          JOIN "Customers" c ON c."Id" = o."CustomerId"
          CROSS JOIN p
         WHERE NOT o."IsDeleted"
           AND op."Status" IN (7, 9, 11, 17, 21, 23, 28)
           AND (f."CollectAmount" > 0 OR (f."PayFeeType" IN (3, 5) AND f."TotalFee" > 0))
           AND f."CodStage" NOT IN (15, 16, 17, 18, 20, 21)
           AND NOT EXISTS (SELECT 1 FROM "CustomerReconciliationSlipDetails" d
                             JOIN "CustomerReconciliationSlips" s ON s."Id" = d."CustomerReconciliationSlipId"
                            WHERE d."OrderId" = o."Id" AND NOT d."IsDeleted" AND NOT s."IsDeleted" AND s."Status" <> 7)
           AND (p.keyword IS NULL OR c."FullName" ILIKE '%' || p.keyword || '%' OR c."PhoneNumber" ILIKE '%' || p.keyword || '%'
                OR c."UserName" ILIKE '%' || p.keyword || '%' OR c."Email" ILIKE '%' || p.keyword || '%')
           AND (p.from_date IS NULL OR o."CreatedTime" >= p.from_date)
           AND (p.to_date IS NULL OR o."CreatedTime" <= p.to_date)
           AND (p.all_managers OR c."ManagerId" = ANY (p.managers))
         GROUP BY c."Id", c."FullName", c."PhoneNumber", c."UserName", c."Email"
    ),
    r AS (SELECT g.*, count(*) OVER () AS total, (row_number() OVER (ORDER BY g.oldest, g.customer_id))::integer AS rn FROM g)
    SELECT r.customer_id, COALESCE(r."FullName", '')::text, COALESCE(r."PhoneNumber", '')::text, COALESCE(r."UserName", '')::text,
           COALESCE(r."Email", '')::text, r.total_count, r.cod_count, r.transfer_count, r.cod, r.cod_fee, r.transfer_fee,
           r.cod - r.cod_fee - r.transfer_fee, r.oldest, r.latest, r.total::integer
      FROM r CROSS JOIN p
     WHERE p.page_size <= 0 OR r.rn > (p.page_number - 1) * p.page_size AND r.rn <= p.page_number * p.page_size
     ORDER BY r.rn
$$;

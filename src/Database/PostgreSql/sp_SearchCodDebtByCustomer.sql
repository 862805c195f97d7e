-- A page of the COD owed to customers, one row a customer, as the short-term liability report counts
-- it: live orders with a COD (OrderFins.CollectAmount > 0) not yet settled (CodStage 0..9, below
-- ACCOUNTANT 10); the fee is Fee + PickupSubFee + DeliverySubFee + CodFee + InsuranceFee + ReturnFee
-- - Discount, NetDebt the COD less the fee, and only customers whose NetDebt is positive. Keyword
-- matches the customer's name, phone, user name or email. SortPredicate names a column (NetDebt by
-- default), SortReverse sorts descending; PageIndex counts from 1. TotalRecord is the number of customers.
DROP FUNCTION IF EXISTS sp_SearchCodDebtByCustomer(text, integer, integer, text, boolean);
CREATE FUNCTION sp_SearchCodDebtByCustomer("Keyword" text DEFAULT NULL, "PageIndex" integer DEFAULT 1,
    "PageSize" integer DEFAULT 15, "SortPredicate" text DEFAULT 'NetDebt', "SortReverse" boolean DEFAULT true)
RETURNS TABLE("RowNum" integer, "CustomerId" integer, "CustomerName" text, "OrderCount" integer,
              "TotalCollectAmount" numeric, "TotalFeeAmount" numeric, "NetDebt" numeric, "TotalRecord" integer)
LANGUAGE sql STABLE AS $$
    WITH p AS (SELECT NULLIF(btrim($1), '') AS keyword, GREATEST(COALESCE($2, 1), 1) AS page_index,
                      COALESCE($3, 15) AS page_size, lower(COALESCE($4, 'NetDebt')) AS sort, COALESCE($5, true) AS rev),
    g AS (
        SELECT c."Id" AS customer_id, COALESCE(c."FullName", '')::text AS customer_name, count(*)::integer AS order_count,
               sum(f."CollectAmount") AS collect,
               sum(f."Fee" + f."PickupSubFee" + f."DeliverySubFee" + f."CodFee" + f."InsuranceFee" + f."ReturnFee" - f."Discount") AS fee
          FROM "Orders" o
          JOIN "OrderFins" f ON f."Id" = o."Id"
          JOIN "Customers" c ON c."Id" = o."CustomerId"
          CROSS JOIN p
         WHERE NOT o."IsDeleted" AND f."CollectAmount" > 0 AND f."CodStage" >= 0 AND f."CodStage" < 10
           AND (p.keyword IS NULL OR c."FullName" ILIKE '%' || p.keyword || '%' OR c."PhoneNumber" ILIKE '%' || p.keyword || '%'
                OR c."UserName" ILIKE '%' || p.keyword || '%' OR c."Email" ILIKE '%' || p.keyword || '%')
         GROUP BY c."Id", c."FullName"
        HAVING sum(f."CollectAmount") - sum(f."Fee" + f."PickupSubFee" + f."DeliverySubFee" + f."CodFee" + f."InsuranceFee" + f."ReturnFee" - f."Discount") > 0
    ),
    s AS (
        SELECT g.*, g.collect - g.fee AS net, count(*) OVER () AS total,
               CASE p.sort WHEN 'ordercount' THEN g.order_count::numeric WHEN 'totalcollectamount' THEN g.collect
                    WHEN 'totalfeeamount' THEN g.fee WHEN 'customerid' THEN g.customer_id::numeric
                    WHEN 'customername' THEN NULL ELSE g.collect - g.fee END AS num_key,
               CASE p.sort WHEN 'customername' THEN g.customer_name END AS text_key
          FROM g CROSS JOIN p
    ),
    r AS (
        SELECT s.*, (row_number() OVER (ORDER BY
                   CASE WHEN NOT p.rev THEN s.num_key END ASC NULLS LAST, CASE WHEN p.rev THEN s.num_key END DESC NULLS LAST,
                   CASE WHEN NOT p.rev THEN s.text_key END ASC, CASE WHEN p.rev THEN s.text_key END DESC, s.customer_id))::integer AS rn
          FROM s CROSS JOIN p
    )
    SELECT r.rn, r.customer_id, r.customer_name, r.order_count, r.collect, r.fee, r.net, r.total::integer
      FROM r CROSS JOIN p
     WHERE p.page_size <= 0 OR r.rn > (p.page_index - 1) * p.page_size AND r.rn <= p.page_index * p.page_size
     ORDER BY r.rn
$$;

-- A page of the customers owing receivables, one row a customer, with the order set of
-- sp_GetCustomerArSummary (fee owed as debt, TransferFeeStage 3, not cancelled; TransferFee, else
-- TotalFee) and its status groups. Keyword matches the customer's name, phone, user name or email;
-- SaleId and StatusGroup narrow as there. SortPredicate names a column (TotalDebt by default),
-- SortReverse sorts descending; PageIndex counts from 1. TotalRecord is the number of customers.
DROP FUNCTION IF EXISTS sp_SearchCustomerAr(text, integer, integer, integer, integer, text, boolean);
CREATE FUNCTION sp_SearchCustomerAr("Keyword" text DEFAULT NULL, "SaleId" integer DEFAULT NULL,
    "StatusGroup" integer DEFAULT NULL, "PageIndex" integer DEFAULT 1, "PageSize" integer DEFAULT 15,
    "SortPredicate" text DEFAULT 'TotalDebt', "SortReverse" boolean DEFAULT true)
RETURNS TABLE("RowNum" integer, "CustomerId" integer, "CustomerName" text, "SaleId" integer, "SaleName" text,
              "TotalDebt" numeric, "OrderCount" integer, "OldestOrderDate" timestamptz,
              "PendingDebt" numeric, "PendingCount" integer, "InProgressDebt" numeric, "InProgressCount" integer,
              "DeliveredDebt" numeric, "DeliveredCount" integer, "TotalRecord" integer)
LANGUAGE sql STABLE AS $$
    WITH p AS (SELECT NULLIF(btrim($1), '') AS keyword, $2 AS sale_id, $3 AS status_group,
                      GREATEST(COALESCE($4, 1), 1) AS page_index, COALESCE($5, 15) AS page_size,
                      lower(COALESCE($6, 'TotalDebt')) AS sort, COALESCE($7, true) AS rev),
    d AS (
        SELECT o."CustomerId" AS customer_id, o."CreatedTime" AS created,
               CASE WHEN f."TransferFee" > 0 THEN f."TransferFee" ELSE f."TotalFee" END AS debt,
               CASE WHEN COALESCE(op."Status", 0) IN (0,1,2,3,4,16,18,19,22,42,48,52) THEN 1
                    WHEN op."Status" IN (7,9,17,21,23,53,60) THEN 3 ELSE 2 END AS grp
          FROM "Orders" o
          JOIN "OrderFins" f ON f."Id" = o."Id"
          LEFT JOIN "OrderOps" op ON op."Id" = o."Id"
          JOIN "Customers" c ON c."Id" = o."CustomerId"
          CROSS JOIN p
         WHERE NOT o."IsDeleted" AND f."TransferFeeStage" = 3 AND COALESCE(op."Status", 0) <> 8
           AND (p.sale_id IS NULL OR c."ManagerId" = p.sale_id)
           AND (p.keyword IS NULL OR c."FullName" ILIKE '%' || p.keyword || '%' OR c."PhoneNumber" ILIKE '%' || p.keyword || '%'
                OR c."UserName" ILIKE '%' || p.keyword || '%' OR c."Email" ILIKE '%' || p.keyword || '%')
    ),
    g AS (
        SELECT c."Id" AS customer_id, COALESCE(c."FullName", '') AS customer_name, COALESCE(c."ManagerId", 0) AS sale_id,
               COALESCE(u."FullName", u."UserName", '')::text AS sale_name,
               sum(d.debt) AS total_debt, count(*)::integer AS order_count, min(d.created) AS oldest,
               COALESCE(sum(d.debt) FILTER (WHERE d.grp = 1), 0) AS pending_debt, (count(*) FILTER (WHERE d.grp = 1))::integer AS pending_count,
               COALESCE(sum(d.debt) FILTER (WHERE d.grp = 2), 0) AS progress_debt, (count(*) FILTER (WHERE d.grp = 2))::integer AS progress_count,
               COALESCE(sum(d.debt) FILTER (WHERE d.grp = 3), 0) AS delivered_debt, (count(*) FILTER (WHERE d.grp = 3))::integer AS delivered_count
          FROM d CROSS JOIN p
          JOIN "Customers" c ON c."Id" = d.customer_id
          LEFT JOIN "AspNetUsers" u ON u."Id" = c."ManagerId"
         WHERE p.status_group IS NULL OR d.grp = p.status_group
         GROUP BY c."Id", c."FullName", c."ManagerId", u."FullName", u."UserName"
    ),
    s AS (
        SELECT g.*, count(*) OVER () AS total,
               CASE p.sort WHEN 'ordercount' THEN g.order_count::numeric WHEN 'oldestorderdate' THEN extract(epoch FROM g.oldest)::numeric
                    WHEN 'pendingdebt' THEN g.pending_debt WHEN 'pendingcount' THEN g.pending_count::numeric
                    WHEN 'inprogressdebt' THEN g.progress_debt WHEN 'inprogresscount' THEN g.progress_count::numeric
                    WHEN 'delivereddebt' THEN g.delivered_debt WHEN 'deliveredcount' THEN g.delivered_count::numeric
                    WHEN 'customerid' THEN g.customer_id::numeric WHEN 'saleid' THEN g.sale_id::numeric
                    WHEN 'customername' THEN NULL WHEN 'salename' THEN NULL ELSE g.total_debt END AS num_key,
               CASE p.sort WHEN 'customername' THEN g.customer_name WHEN 'salename' THEN g.sale_name END AS text_key
          FROM g CROSS JOIN p
    ),
    r AS (
        SELECT s.*, (row_number() OVER (ORDER BY
                   CASE WHEN NOT p.rev THEN s.num_key END ASC NULLS LAST, CASE WHEN p.rev THEN s.num_key END DESC NULLS LAST,
                   CASE WHEN NOT p.rev THEN s.text_key END ASC, CASE WHEN p.rev THEN s.text_key END DESC, s.customer_id))::integer AS rn
          FROM s CROSS JOIN p
    )
    SELECT r.rn, r.customer_id, r.customer_name::text, r.sale_id, r.sale_name, r.total_debt, r.order_count, r.oldest,
           r.pending_debt, r.pending_count, r.progress_debt, r.progress_count, r.delivered_debt, r.delivered_count, r.total::integer
      FROM r CROSS JOIN p
     WHERE p.page_size <= 0 OR r.rn > (p.page_index - 1) * p.page_size AND r.rn <= p.page_index * p.page_size
     ORDER BY r.rn
$$;

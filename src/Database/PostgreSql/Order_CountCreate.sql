-- The counter at the end of a new order's code: one more than the orders created today (the code
-- carries the day and month beside it).
DROP FUNCTION IF EXISTS Order_CountCreate();
CREATE FUNCTION Order_CountCreate()
RETURNS integer LANGUAGE sql AS $$
    SELECT count(*)::integer + 1 FROM "Orders"
     WHERE "CreatedTime" >= date_trunc('day', now()) AND "CreatedTime" < date_trunc('day', now()) + interval '1 day';
$$;

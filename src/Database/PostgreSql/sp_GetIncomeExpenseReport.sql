-- The wallet transactions of FromDate..ToDate by day, direction and category, for the income and
-- expense report: TransactionDirection 1 gives 'Income', 2 'Outcome'. A transaction's category is
-- that of its income (IncomeCategories) or expense (ExpenseCategories); one without is 'Khác'.
-- Level is 0 for a top category and 1 for one with a parent; ReportDate is the transaction's day.
DROP FUNCTION IF EXISTS sp_GetIncomeExpenseReport(timestamptz, timestamptz);
CREATE FUNCTION sp_GetIncomeExpenseReport("FromDate" timestamptz, "ToDate" timestamptz)
RETURNS TABLE("ReportDate" timestamp, "TransactionType" integer, "TransactionDirection" text, "CostCategoryId" integer,
              "CategoryName" text, "ParentId" integer, "Level" integer, "DisplayOrder" integer,
              "Amount" numeric, "TransactionCount" integer)
LANGUAGE sql STABLE AS $$
    SELECT t."TransactionDate"::date::timestamp,
           t."TransactionType",
           (CASE t."TransactionDirection" WHEN 1 THEN 'Income' ELSE 'Outcome' END)::text,
           COALESCE(ic."Id", ec."Id"),
           COALESCE(ic."Name", ec."Name", 'Khác')::text,
           COALESCE(ic."ParentId", ec."ParentId"),
           CASE WHEN COALESCE(ic."ParentId", ec."ParentId") IS NULL THEN 0 ELSE 1 END,
           COALESCE(ic."DisplayOrder", ec."DisplayOrder", 0),
           sum(t."Amount"), count(*)::integer
      FROM "Transactions" t
      LEFT JOIN "Income" i ON i."Id" = t."IncomeId" AND t."TransactionDirection" = 1
      LEFT JOIN "IncomeCategories" ic ON ic."Id" = i."IncomeCategoryId"
      LEFT JOIN "Expense" e ON e."Id" = t."ExpenseId" AND t."TransactionDirection" = 2
      LEFT JOIN "ExpenseCategories" ec ON ec."Id" = e."ExpenseCategoryId"
     WHERE NOT t."IsDeleted" AND t."TransactionDate" BETWEEN $1 AND $2
     GROUP BY 1, 2, 3, 4, 5, 6, 7, 8
     ORDER BY 1, 3, 5
$$;

-- The month's attendance of every user who punched in it: the days with a check-in, the hours of the
-- shifts closed by a check-out, and the overtime kips those shifts earn (AttendanceFormulas.
-- CalculateOvertimeKips: below 13.5 hours 0, below 15 1, below 15.5 1.5, else 2). Days and the month
-- are those of the business zone (+07, DateTimeHelper's), whatever the session's zone.
DROP FUNCTION IF EXISTS sp_GetAttendanceSummaryByMonth(integer, integer);
CREATE FUNCTION sp_GetAttendanceSummaryByMonth("Month" integer, "Year" integer)
RETURNS TABLE("UserId" integer, "UserName" text, "FullName" text, "TotalDays" integer,
    "TotalHours" numeric, "TotalOvertimeKips" numeric)
LANGUAGE sql AS $$
    WITH shifts AS (
        SELECT a."UserId" AS user_id, (a."CheckInTime" AT TIME ZONE 'Asia/Ho_Chi_Minh')::date AS day,
               extract(epoch FROM a."CheckOutTime" - a."CheckInTime") / 3600.0 AS hours
          FROM "Attendances" a
         WHERE NOT a."IsDeleted"
           AND a."CheckInTime" >= make_date($2, $1, 1)::timestamp AT TIME ZONE 'Asia/Ho_Chi_Minh'
           AND a."CheckInTime" < (make_date($2, $1, 1) + interval '1 month') AT TIME ZONE 'Asia/Ho_Chi_Minh'
    )
    SELECT s.user_id, u."UserName"::text, u."FullName"::text, count(DISTINCT s.day)::integer,
           round(coalesce(sum(s.hours), 0), 2),
           coalesce(sum(CASE WHEN s.hours IS NULL OR s.hours < 13.5 THEN 0
                             WHEN s.hours < 15.0 THEN 1 WHEN s.hours < 15.5 THEN 1.5 ELSE 2 END), 0)
      FROM shifts s
      JOIN "AspNetUsers" u ON u."Id" = s.user_id
     GROUP BY s.user_id, u."UserName", u."FullName"
     ORDER BY u."UserName";
$$;

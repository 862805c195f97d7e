/*
 * Carries one attendance record: the user, check-in and check-out times as text, odometer readings
 * and photo or media lists for each side.
 */
using System;
using System.Collections.Generic;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class AttendanceItem
{
    public AttendanceItem() { }
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserFullName { get; set; }
    public string? CheckInTime { get; set; }
    public string? CheckOutTime { get; set; }
    public int CheckInOdo { get; set; }
    /// <summary>
    /// Nullable, unlike CheckInOdo, so a record can hold a check-in reading while the check-out
    /// reading stays unset.
    /// </summary>
    public int? CheckOutOdo { get; set; }
    /// <summary>
    /// Both media lists start as empty lists, so a new item can be filled without a null check.
    /// </summary>
    public List<AttendanceMediaItem> CheckInMedias { get; set; } = new List<AttendanceMediaItem>();
    public List<AttendanceMediaItem> CheckOutMedias { get; set; } = new List<AttendanceMediaItem>();
}

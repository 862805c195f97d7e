namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

public class AttendanceImportResult
{
}

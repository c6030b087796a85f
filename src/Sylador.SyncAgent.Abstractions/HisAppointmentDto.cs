namespace Sylador.SyncAgent.Abstractions;

/// <summary>
/// Запись на приём, как она хранится в HIS.
/// </summary>
public class HisAppointmentDto
{
    public string HisAppointmentId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string DoctorCode { get; set; } = string.Empty;
    public DateTime AppointmentDateTime { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime LastModifiedOn { get; set; }
}

namespace Sylador.SyncAgent.Abstractions;

/// <summary>
/// Запись на приём, созданная на портале Sylador.
/// </summary>
public class SyladorAppointmentDto
{
    public string SyladorAppointmentId { get; set; } = string.Empty;
    public string PatientName { get; set; } = string.Empty;
    public string Mobile { get; set; } = string.Empty;
    public string DoctorCode { get; set; } = string.Empty;
    public DateTime AppointmentDateTime { get; set; }
    public string Status { get; set; } = string.Empty;
}
